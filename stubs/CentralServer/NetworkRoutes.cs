// Stand-in for the Ixroto central server, which is not in this repo: the pharmacy network of a
// business (regions, cities, pharmacies and warehouses, sync health, store contact) and its staff.
namespace Ixroto.Stubs.CentralServer;

public static class NetworkRoutes
{
    public static void MapNetworkRoutes(this WebApplication app)
    {
        // Computed from the plans the admin console publishes (AdminRoutes.PlanLimits).
        app.MapGet("/api/erp/plan-limits", (ServerState state) => state.Run(() => Results.Ok(AdminRoutes.PlanLimits(state))));

        app.MapGet("/api/erp/dashboard/summary", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(new ErpDashboardSummaryDto(me.Account.SeesSalaries ? Payroll(state, me.Business.Id, null) : null))));

        app.MapGet("/api/erp/regions", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Regions.Values.OrderBy(r => r.Name).ToList())));
        app.MapPost("/api/erp/regions", (CreateRegionRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandOwner(me);
            var name = Required(request.Name, "Region name");
            if (me.Business.Regions.Values.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, $"Region '{name}' exists.");
            var region = new RegionDto(Guid.NewGuid(), name);
            return Results.Ok(me.Business.Regions[region.Id] = region);
        }));

        app.MapGet("/api/erp/cities", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Cities.Values.OrderBy(c => c.Name).ToList())));
        app.MapPost("/api/erp/cities", (CreateCityRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandOwner(me);
            if (!me.Business.Regions.ContainsKey(request.RegionId)) throw new ApiError(404, $"Region {request.RegionId} does not exist.");
            var city = new CityDto(Guid.NewGuid(), request.RegionId, Required(request.Name, "City name"));
            return Results.Ok(me.Business.Cities[city.Id] = city);
        }));

        app.MapGet("/api/erp/pharmacies", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Pharmacies.Values.OrderBy(p => p.CreatedAtUtc).Select(p => p.ToDto()).ToList())));
        app.MapPost("/api/erp/pharmacies", (CreatePharmacyRequest request, Caller me, ServerState state) =>
            state.Run(() => Results.Ok(AddPharmacy(me, request, state))));
        app.MapPut("/api/erp/pharmacies/{storeId:guid}/state", (Guid storeId, SetPharmacyStateRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandOwner(me);
            var store = me.Business.Store(storeId);
            store.IsEnabled = request.IsEnabled;
            return Results.Ok(store.ToDto());
        }));

        app.MapGet("/api/erp/sync-health", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.SyncHealth.Values.Select(h => h with { StoreName = me.Business.StoreName(h.StoreId) })
                .OrderBy(h => h.StoreName).ToList())));
        app.MapPost("/api/erp/sync-health", (UpdateSyncHealthRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = OwnStore(me, request.StoreId);
            var health = new SyncHealthDto(store.Id, store.Name, request.Status, Math.Max(0, request.PendingOperationCount),
                request.LastOnlineAtUtc, request.LastSyncAtUtc, request.Alert);
            return Results.Ok(me.Business.SyncHealth[store.Id] = health);
        }));

        app.MapGet("/api/erp/store-contact", (Guid storeId, Caller me, ServerState state) => state.Run(() =>
        {
            var store = me.Business.Store(storeId);
            return Results.Ok(new StoreContactDto(store.Address, store.Phone));
        }));
        // A supplier needs both to deliver, so both are required.
        app.MapPut("/api/erp/store-contact/{storeId:guid}", (Guid storeId, UpdateStoreContactRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = OwnStore(me, storeId);
            (store.Address, store.Phone) = (Required(request.Address, "Address"), Required(request.Phone, "Phone"));
            return Results.Ok(new StoreContactDto(store.Address, store.Phone));
        }));

        app.MapGet("/api/erp/staff", (Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "view staff");
            return Results.Ok(Stores(me.Business).Select(s => new StoreStaffDto(s.Id, s.Name,
                StaffOf(state, s.Id).Select(a => a.ToDto()).ToList())).ToList());
        }));
        // The roster is the current staff of each store; salaries only for owner and administrator.
        app.MapGet("/api/erp/staff/roster", (int days, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "view staff");
            if (days < 1) throw new ApiError(400, "days must be at least 1.");
            var salary = me.Account.SeesSalaries;
            var stores = Stores(me.Business).Select(s => new StaffRosterStoreDto(s.Id, s.Name, s.Type,
                salary ? Payroll(state, me.Business.Id, s.Id) : null,
                StaffOf(state, s.Id).Select(a => a.ToProfile(salary)).ToList())).ToList();
            return Results.Ok(new StaffRosterDto(salary, salary ? Payroll(state, me.Business.Id, null) : null, stores));
        }));

        app.MapGet("/api/erp/staff/manager-features", (Caller me, ServerState state) => state.Run(() =>
        {
            DemandOwner(me);
            return Results.Ok(state.Accounts.Values.Where(a => a.BusinessId == me.Business.Id && a.Role == UserRole.Manager)
                .OrderBy(a => a.DisplayName).Select(a => new ManagerFeaturesDto(a.Id, a.DisplayName, [.. a.DisabledFeatures])).ToList());
        }));
        app.MapPut("/api/erp/staff/manager-features/{userId:guid}", (Guid userId, UpdateManagerFeaturesRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandOwner(me);
            if (!state.Accounts.TryGetValue(userId, out var manager) || manager.BusinessId != me.Business.Id || manager.Role != UserRole.Manager)
                throw new ApiError(404, $"User {userId} is not a manager of this business.");
            manager.DisabledFeatures = (request.DisabledFeatures ?? []).Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.Trim()).Distinct().ToList();
            return Results.NoContent();
        }));
    }

    /// <summary>A pharmacy or warehouse of the caller's business (also added by the admin console).</summary>
    internal static PharmacyDto AddPharmacy(Caller me, CreatePharmacyRequest request, ServerState state)
    {
        DemandOwner(me);
        if (request.RegionId is { } regionId && !me.Business.Regions.ContainsKey(regionId))
            throw new ApiError(404, $"Region {regionId} does not exist.");
        if (request.CityId is { } cityId && (!me.Business.Cities.TryGetValue(cityId, out var city) || request.RegionId is { } r && city.RegionId != r))
            throw new ApiError(404, $"City {cityId} does not exist in that region.");
        var store = new Pharmacy
        {
            Id = Guid.NewGuid(), Name = Required(request.Name, "Pharmacy name"), Kind = request.Kind,
            RegionId = request.RegionId, CityId = request.CityId, CreatedAtUtc = state.Now,
            Type = string.IsNullOrWhiteSpace(request.Type)
                ? request.Kind is PharmacyNodeKind.CentralWarehouse or PharmacyNodeKind.LocalWarehouse ? "warehouse" : "pharmacy"
                : request.Type.Trim(),
        };
        me.Business.Pharmacies[store.Id] = store;
        return store.ToDto();
    }

    public static string Required(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw new ApiError(400, $"{what} is required.") : value.Trim();

    public static void DemandOwner(Caller me) =>
        me.Demand(me.Account.Role is UserRole.Owner or UserRole.Administrator, "change the network settings");

    /// <summary>A store of the business that the caller works at (any store for business-level accounts).</summary>
    public static Pharmacy OwnStore(Caller me, Guid storeId)
    {
        var store = me.Business.Store(storeId);
        if (me.Account.StoreId != Guid.Empty && me.Account.StoreId != storeId) throw new ApiError(403, "This account works at another store.");
        return store;
    }

    public static IEnumerable<Pharmacy> Stores(Business business) => business.Pharmacies.Values.OrderBy(p => p.Name);

    private static IEnumerable<Account> StaffOf(ServerState state, Guid storeId) =>
        state.Accounts.Values.Where(a => a.StoreId == storeId).OrderBy(a => a.DisplayName);

    /// <summary>Monthly salaries of the active staff of the business, or of one store.</summary>
    private static decimal Payroll(ServerState state, Guid businessId, Guid? storeId) =>
        state.Accounts.Values.Where(a => a.BusinessId == businessId && a.IsActive && (storeId is null || a.StoreId == storeId))
            .Sum(a => a.Salary ?? 0m);
}
