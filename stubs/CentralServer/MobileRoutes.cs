// Stand-in for the Ixroto central server, which is not in this repo: the global medicine catalog
// (filled by the admin console and by the tills' submissions, which an administrator reviews), the
// camera registry and frame relay, and AI pairing keys.
using System.Text.RegularExpressions;

namespace Ixroto.Stubs.CentralServer;

public static partial class MobileRoutes
{
    public const int MaxFrameBytes = 5 * 1024 * 1024;
    public static readonly TimeSpan PairingKeyLifetime = TimeSpan.FromMinutes(10);

    public static void MapMobileRoutes(this WebApplication app)
    {
        // Approved entries only; every word of q must occur in the name; names starting with q come first.
        app.MapGet("/api/mobile/catalog/search", (string q, int? limit, Caller me, ServerState state) => state.Run(() =>
        {
            var query = Normalize(q);
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Results.Ok(state.Catalog.Values
                .Where(e => words.Length > 0 && words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)) && state.IsApprovedCatalogEntry(e.Id))
                .OrderBy(e => e.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(e => e.Name)
                .Take(Math.Clamp(limit ?? 20, 1, 100)).ToList());
        }));

        // The same name (ignoring case and spacing) from the same manufacturer is one entry; a new one waits for review.
        app.MapPost("/api/mobile/catalog/submit", (CatalogSubmitRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var name = Normalize(NetworkRoutes.Required(request.Name, "Name"));
            var manufacturer = Normalize(request.Manufacturer ?? "");
            if (request.ReferencePrice < 0 || request.PackSize < 0) throw new ApiError(400, "Price and pack size cannot be negative.");
            var existing = state.Catalog.Values.FirstOrDefault(e =>
                string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return Results.Ok(new CatalogSubmitResult(existing, false));
            var entry = new CatalogSearchItemDto(Guid.NewGuid(), name, request.ReferencePrice, request.PackSize, manufacturer, Form: "", Dosage: "");
            state.AddCatalogEntry(entry, CatalogReview.Pending, "store", $"{me.Name}, {me.Business.Name}");
            return Results.Ok(new CatalogSubmitResult(entry, true));
        }));

        // The registry replaces the store's camera list.
        app.MapPost("/api/mobile/cameras/registry", (CameraRegistryRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            NetworkRoutes.OwnStore(me, request.StoreId);
            var cameras = (request.Cameras ?? []).Where(c => c.CameraId != Guid.Empty).DistinctBy(c => c.CameraId).ToList();
            me.Business.Cameras[request.StoreId] = cameras;
            return Results.NoContent();
        }));

        // Keeps the latest frame of a registered camera.
        app.MapPost("/api/mobile/cameras/relay/{cameraId:guid}", async (Guid cameraId, Guid storeId, HttpRequest http, Caller me, ServerState state) =>
        {
            var jpeg = await TransferRoutes.ReadBodyAsync(http, MaxFrameBytes);
            return state.Run(() =>
            {
                NetworkRoutes.OwnStore(me, storeId);
                if (!me.Business.Cameras.TryGetValue(storeId, out var cameras) || cameras.All(c => c.CameraId != cameraId))
                    throw new ApiError(404, $"Camera {cameraId} is not registered for this store.");
                me.Business.CameraFrames[cameraId] = new CameraFrame(storeId, jpeg, state.Now);
                return Results.NoContent();
            });
        });

        app.MapPost("/api/ai-pairing/generate", (AiPairingGenerateRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "pair an AI assistant");
            NetworkRoutes.OwnStore(me, request.StoreId);
            var code = ServerState.RandomCode(8).Insert(4, "-");
            var expiresAt = state.Now + PairingKeyLifetime;
            me.Business.AiPairingKeys[code] = new AiPairingKey(request.StoreId, me.UserId, expiresAt);
            return Results.Ok(new AiPairingGenerateResult(code, expiresAt));
        }));
    }

    internal static string Normalize(string text) => Spaces().Replace(text.Trim(), " ");

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
