using System.Net;
using System.Net.Sockets;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Domain.Network;
using Ixroto.Infrastructure.Http;
using Ixroto.Stubs.CentralServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Ixroto.Tests.CentralServer;

/// <summary>
/// Starts the stand-in central server in-process on a free loopback port, with its first account
/// (an owner) given by options, and hands out HttpCentralSyncClient instances pointed at it.
/// </summary>
public sealed class CentralServerFixture : IAsyncLifetime
{
    public const string OwnerLogin = "owner";
    public const string OwnerPassword = "owner-secret";
    public const string AdminKey = "admin-test-key";
    /// <summary>The supplier of the supplier portal named at start (it signs in by e-mail).</summary>
    public const string PortalSupplierEmail = "portal-supplier@mail.test";
    public const string PortalSupplierPassword = "portal-secret";
    public Guid BusinessId { get; } = Guid.NewGuid();
    public Uri BaseAddress { get; private set; } = null!;
    /// <summary>The server's state, for what no client route reads back (camera frames) and for a second business.</summary>
    public ServerState State { get; private set; } = null!;
    private WebApplication app = null!;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}");
        app = CentralServerApp.Build([
            "--urls", BaseAddress.ToString(), "--owner-login", OwnerLogin, "--owner-password", OwnerPassword,
            "--business", BusinessId.ToString(), "--business-name", "Test chain", "--admin-key", AdminKey,
            "--portal-supplier-email", PortalSupplierEmail, "--portal-supplier-password", PortalSupplierPassword]);
        State = app.Services.GetRequiredService<ServerState>();
        await app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public HttpCentralSyncClient NewClient() => new(new HttpClient { BaseAddress = BaseAddress });

    public async Task<HttpCentralSyncClient> OwnerAsync()
    {
        var client = NewClient();
        await client.LoginErpAsync(new ErpLoginRequest(BusinessId, OwnerLogin, OwnerPassword, "tests"), default);
        return client;
    }

    public Task<PharmacyDto> NewStoreAsync(HttpCentralSyncClient owner, PharmacyNodeKind kind = PharmacyNodeKind.Pharmacy) =>
        owner.CreatePharmacyAsync(new CreatePharmacyRequest(null, null, $"{kind} {Guid.NewGuid():N}"[..20], kind), default);

    /// <summary>Creates a store user through the routes and signs them in at the till of their store.</summary>
    public async Task<(HttpCentralSyncClient Client, UserManagementDto User)> StaffAsync(HttpCentralSyncClient owner, Guid storeId, UserRole role)
    {
        var login = $"{role}-{Guid.NewGuid():N}";
        var user = await owner.CreateUserAsync(new CreateStoreUserRequest(storeId, login, $"{role} {login[^4..]}", "pass-1", role), default);
        var client = NewClient();
        await client.LoginAsync(new LoginRequest(login, "pass-1", storeId, "till"), default);
        return (client, user);
    }

    /// <summary>
    /// A second business acting as a supplier. No client route registers a business, so its owner
    /// is added to the server state the way the first account is; supplier mode is then enabled
    /// through the route.
    /// </summary>
    public async Task<HttpCentralSyncClient> SupplierAsync(decimal? minOrderTotal = null)
    {
        var businessId = Guid.NewGuid();
        var login = $"supplier-{businessId:N}";
        State.AddBusiness(businessId, "Supplier " + login[^4..], login, "supplier-secret", login);
        var client = NewClient();
        await client.LoginErpAsync(new ErpLoginRequest(businessId, login, "supplier-secret", "tests"), default);
        await client.EnableSupplierModeAsync(new EnableSupplierModeRequest("Pharma Supply " + login[^4..], "+992 900", "Dushanbe", minOrderTotal), default);
        return client;
    }
}

[CollectionDefinition(Name)]
public sealed class CentralServerCollection : ICollectionFixture<CentralServerFixture>
{
    public const string Name = "central server";
}
