// Stand-in for the Ixroto central server, which is not in this repo: the whole server state, held
// in memory. Handlers take the state's lock for each request (ServerState.Run), so the plain
// collections below are only touched by one request at a time.
using System.Security.Cryptography;
using Ixroto.Application.Billing;

namespace Ixroto.Stubs.CentralServer;

public sealed partial class ServerState
{
    public Dictionary<Guid, Business> Businesses { get; } = [];
    public Dictionary<Guid, Account> Accounts { get; } = [];
    public Dictionary<string, SignIn> Tokens { get; } = [];

    // Shared between businesses: the global medicine catalog, supplier links and the orders that
    // travel between a supplier's business and a pharmacy's business.
    public Dictionary<Guid, CatalogSearchItemDto> Catalog { get; } = [];
    public Dictionary<Guid, SupplierLink> Links { get; } = [];
    public Dictionary<Guid, DistributionOrderDto> DistributionOrders { get; } = [];
    public Dictionary<Guid, MarketplaceOrderDto> MarketplaceOrders { get; } = [];

    // Billing, shared by all businesses. Plans and releases are published through the admin
    // console's routes (AdminRoutes); payment requests wait for its review.
    public Dictionary<Guid, PlanDto> Plans { get; } = [];
    public Dictionary<Guid, ManualPaymentRequestDto> ManualPayments { get; } = [];
    public List<AppReleaseDto> Releases { get; } = [];

    public TimeProvider Clock { get; set; } = TimeProvider.System;
    public DateTimeOffset Now => Clock.GetUtcNow();

    /// <summary>Chat attachments older than this answer 410 Gone.</summary>
    public TimeSpan ChatAttachmentRetention { get; set; } = TimeSpan.FromDays(30);

    /// <summary>Shift length used for overtime and early-close counts.</summary>
    public TimeSpan ShiftLength { get; set; } = TimeSpan.FromHours(8);

    /// <summary>Runs one request's work under the state lock.</summary>
    public IResult Run(Func<IResult> work)
    {
        lock (this) return work();
    }

    /// <summary>
    /// Creates a business with its owner account. Used for the first account given at start (and by
    /// tests that need a second business, e.g. a supplier).
    /// </summary>
    public Account AddBusiness(Guid businessId, string name, string ownerLogin, string ownerPassword, string ownerName)
    {
        lock (this)
        {
            if (Businesses.ContainsKey(businessId)) throw new InvalidOperationException($"Business {businessId} exists.");
            Businesses[businessId] = new Business { Id = businessId, Name = name, CreatedAtUtc = Now };
            return AddAccount(businessId, Guid.Empty, ownerLogin, ownerName, ownerPassword, UserRole.Owner);
        }
    }

    public Account AddAccount(Guid businessId, Guid storeId, string userName, string displayName, string password, UserRole role)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            throw new ApiError(400, "Login and password are required.");
        // A store user's login is unique within its store; a business-level login is unique everywhere.
        if (FindAccounts(userName).Any(a => a.StoreId == Guid.Empty || storeId == Guid.Empty || a.StoreId == storeId))
            throw new ApiError(409, $"Login '{userName}' is taken.");
        var account = new Account
        {
            Id = Guid.NewGuid(), BusinessId = businessId, StoreId = storeId, UserName = userName.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? userName.Trim() : displayName.Trim(), Role = role,
        };
        account.SetPassword(password);
        Accounts[account.Id] = account;
        return account;
    }

    public Account? FindAccount(string userName) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.UserName, userName.Trim(), StringComparison.OrdinalIgnoreCase));

    public Business? BusinessOfStore(Guid storeId) =>
        Businesses.Values.FirstOrDefault(b => b.Pharmacies.ContainsKey(storeId));

    public static string RandomCode(int length)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return RandomNumberGenerator.GetString(alphabet, length);
    }
}

/// <summary>A signed-in bearer token: who, and at which store the till signed in (empty for ERP).</summary>
public sealed record SignIn(Guid AccountId, Guid StoreId);

/// <summary>An error answer: the status code and a message the client shows.</summary>
public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed partial class Account
{
    public Guid Id { get; init; }
    public Guid BusinessId { get; init; }
    /// <summary>Guid.Empty for business-level accounts (the owner).</summary>
    public Guid StoreId { get; set; }
    public string UserName { get; init; } = "";
    public string DisplayName { get; set; } = "";
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Phone { get; set; }
    public string? Position { get; set; }
    public decimal? Salary { get; set; }
    public string? SalaryCurrency { get; set; }
    public string? WorkSchedule { get; set; }
    public DateOnly? HireDate { get; set; }
    public string? Comment { get; set; }
    public List<string> DisabledFeatures { get; set; } = [];
    private byte[] salt = [];
    private byte[] hash = [];

    public void SetPassword(string password)
    {
        salt = RandomNumberGenerator.GetBytes(16);
        hash = Hash(password, salt);
    }

    public bool CheckPassword(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, salt), hash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public bool SeesSalaries => Role is UserRole.Owner or UserRole.Administrator;
    public bool ManagesStaff => Role is UserRole.Owner or UserRole.Administrator or UserRole.Manager;

    public UserManagementDto ToDto() => new(Id, StoreId, UserName, DisplayName, Role, IsActive);

    public EmployeeProfileDto ToProfile(bool withSalary) => new(
        Id, StoreId, UserName, DisplayName, Role, IsActive, Phone, Position,
        withSalary ? Salary : null, withSalary ? SalaryCurrency : null, WorkSchedule, HireDate, Comment);
}

public sealed partial class Business
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }

    public Dictionary<Guid, RegionDto> Regions { get; } = [];
    public Dictionary<Guid, CityDto> Cities { get; } = [];
    public Dictionary<Guid, Pharmacy> Pharmacies { get; } = [];
    public Dictionary<Guid, SyncHealthDto> SyncHealth { get; } = [];
    public Dictionary<Guid, CashierSessionDto> Sessions { get; } = [];
    public Dictionary<Guid, TransferDto> Transfers { get; } = [];
    public Dictionary<Guid, TransferTaskDto> Tasks { get; } = [];
    public Dictionary<Guid, TaskPhoto> TaskPhotos { get; } = [];
    public Dictionary<Guid, StockThresholdDto> Thresholds { get; } = [];

    /// <summary>Events pushed by the tills, keyed by idempotency key so a repeat is dropped.</summary>
    public Dictionary<string, SyncEventEnvelope> SyncEvents { get; } = [];
    /// <summary>Visitors per store and UTC hour, from pushed VisitorHourlyAdded events.</summary>
    public Dictionary<(Guid StoreId, DateTimeOffset HourUtc), int> Visitors { get; } = [];
    public Dictionary<Guid, IReadOnlyList<CameraRegistryEntry>> Cameras { get; } = [];
    /// <summary>The latest relayed frame of each camera.</summary>
    public Dictionary<Guid, CameraFrame> CameraFrames { get; } = [];
    public Dictionary<string, AiPairingKey> AiPairingKeys { get; } = [];

    public Dictionary<Guid, ChatThread> ChatThreads { get; } = [];
    public Dictionary<Guid, ChatAttachment> ChatAttachments { get; } = [];

    // Supplier mode: this business also sells to other pharmacies.
    public bool SupplierEnabled { get; set; }
    public SupplierProfileDto? SupplierProfile { get; set; }
    public Dictionary<Guid, SupplierCatalogOfferDto> Offers { get; } = [];
    public Dictionary<Guid, ExternalRecipientDto> Recipients { get; } = [];
    public Dictionary<Guid, ExternalOrderDto> ExternalOrders { get; } = [];

    /// <summary>The business's store with this id; 404 for a store of another business or none.</summary>
    public Pharmacy Store(Guid storeId) =>
        Pharmacies.TryGetValue(storeId, out var store) ? store : throw new ApiError(404, $"Store {storeId} is not a pharmacy of this business.");

    public string StoreName(Guid storeId) => Pharmacies.TryGetValue(storeId, out var store) ? store.Name : "";

    /// <summary>What a store holds of a product: its lots (Business.Mobile), the one stock every route reads and moves.</summary>
    public decimal StockOf(Guid storeId, Guid productId) =>
        MobileStores.TryGetValue(storeId, out var mobile) ? mobile.HeldInLots(productId) : 0m;

    /// <summary>
    /// The id another store of this business gives a product of this barcode (else of this name),
    /// so one product keeps one id across the stores; null when none has it.
    /// </summary>
    public Guid? ProductIdFor(Guid storeId, string? barcode, string name) =>
        MobileStores.Where(m => m.Key != storeId).SelectMany(m => m.Value.Products.Values)
            .FirstOrDefault(p => barcode is { Length: > 0 } ? p.Barcode == barcode : string.Equals(p.NameRu, name, StringComparison.OrdinalIgnoreCase))?.Id;

    /// <summary>A product's name as this business knows it: a store's catalogue, else the global catalog.</summary>
    public string ProductName(Guid productId, ServerState state) =>
        MobileStores.Values.Select(m => m.Products.GetValueOrDefault(productId)?.NameRu).FirstOrDefault(n => n is not null)
        ?? (state.Catalog.TryGetValue(productId, out var entry) ? entry.Name : "");
}

public sealed class Pharmacy
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public PharmacyNodeKind Kind { get; init; }
    public string Type { get; init; } = "pharmacy";
    public bool IsEnabled { get; set; } = true;
    public Guid? RegionId { get; init; }
    public Guid? CityId { get; init; }
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }

    public bool IsWarehouse => Kind is PharmacyNodeKind.CentralWarehouse or PharmacyNodeKind.LocalWarehouse;
    public PharmacyDto ToDto() => new(Id, Name, Kind, IsEnabled, Type);
}

public sealed record TaskPhoto(Guid TaskId, string Kind, byte[] Jpeg, DateTimeOffset UploadedAtUtc);

public sealed record CameraFrame(Guid StoreId, byte[] Jpeg, DateTimeOffset ReceivedAtUtc);

public sealed record AiPairingKey(Guid StoreId, Guid CreatedByUserId, DateTimeOffset ExpiresAt);

public sealed class ChatThread
{
    public Guid Id { get; init; }
    public string Title { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public List<ChatMessageDto> Messages { get; } = [];
    /// <summary>Highest sequence each user has read.</summary>
    public Dictionary<Guid, long> ReadUpTo { get; } = [];
    public long LastSeq => Messages.Count == 0 ? 0 : Messages[^1].Seq;

    public int UnreadFor(Guid userId) =>
        Messages.Count(m => m.Seq > ReadUpTo.GetValueOrDefault(userId) && m.SenderUserId != userId);
}

public sealed class ChatAttachment
{
    public Guid Id { get; init; }
    public Guid ThreadId { get; init; }
    public string ContentType { get; init; } = "application/octet-stream";
    public byte[]? Bytes { get; set; }
    public DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>A pharmacy's link to a supplier business, created by an invite and redeemed by its code.</summary>
public sealed class SupplierLink
{
    public Guid Id { get; init; }
    public Guid BusinessId { get; init; }
    public Guid StoreId { get; init; }
    public string InviteCode { get; init; } = "";
    public string Status { get; set; } = "pending_supplier";
    public Guid? SupplierBusinessId { get; set; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? ActivatedAtUtc { get; set; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
}
