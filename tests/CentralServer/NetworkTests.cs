/*
 * Exercises the pharmacy network routes of the shared central server: regions, cities and stores,
 * sync health, switching a store off, transfers, warehouse transfer tasks, catalog submissions,
 * the camera registry and AI pairing keys. Each test signs in the owner and works on stores or
 * names it makes unique itself, so assertions look up their own ids instead of totals. Camera data
 * is checked directly in the server state, read under a lock on that state object.
 */
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Mobile;
using Ixroto.Domain;
using Ixroto.Domain.Network;

namespace Ixroto.Tests.CentralServer;

[Collection(CentralServerCollection.Name)]
public class NetworkTests(CentralServerFixture server)
{
    [Fact]
    public async Task Pharmacy_network_is_built_switched_off_and_reports_its_sync_health()
    {
        var owner = await server.OwnerAsync();
        var region = await owner.CreateRegionAsync(new CreateRegionRequest("Sughd " + Guid.NewGuid().ToString("N")[..4]), default);
        var city = await owner.CreateCityAsync(new CreateCityRequest(region.Id, "Khujand"), default);
        var store = await owner.CreatePharmacyAsync(new CreatePharmacyRequest(region.Id, city.Id, "Apteka 1", PharmacyNodeKind.Pharmacy), default);
        // A central warehouse can be created without a city, and the pharmacy list reports its
        // type as "warehouse".
        var warehouse = await owner.CreatePharmacyAsync(new CreatePharmacyRequest(region.Id, null, "Sklad 1", PharmacyNodeKind.CentralWarehouse), default);

        Assert.Contains(region, await owner.GetRegionsAsync(default));
        Assert.Contains(city, await owner.GetCitiesAsync(default));
        var pharmacies = await owner.GetPharmaciesAsync(default);
        Assert.Equal("warehouse", pharmacies.Single(p => p.Id == warehouse.Id).Type);

        // The health reply names the store by its pharmacy name, and the owner's health list then
        // shows the 4 pending operations.
        var health = await owner.UpdateSyncHealthAsync(new UpdateSyncHealthRequest(store.Id, SyncConnectionStatus.Warning, 4, null, null, "slow"), default);
        Assert.Equal("Apteka 1", health.StoreName);
        Assert.Contains(await owner.GetSyncHealthAsync(default), h => h.StoreId == store.Id && h.PendingOperationCount == 4);

        // The cashier exists before the store is switched off, so the refused login below comes
        // from the disabled store, not a missing account.
        var (_, cashier) = await server.StaffAsync(owner, store.Id, UserRole.Cashier);
        var off = await owner.SetPharmacyStateAsync(store.Id, new SetPharmacyStateRequest(false), default);
        Assert.False(off.IsEnabled);
        // A disabled store drops out of the chain summary and its staff can no longer sign in at
        // its till.
        Assert.DoesNotContain((await owner.GetChainSummaryAsync(7, default)).Stores, s => s.StoreId == store.Id);
        await Assert.ThrowsAsync<CentralSyncException>(() =>
            server.NewClient().LoginAsync(new LoginRequest(cashier.UserName, "pass-1", store.Id, "till"), default));
    }

    [Fact]
    public async Task Transfer_is_requested_and_accepted_once()
    {
        var owner = await server.OwnerAsync();
        var from = await server.NewStoreAsync(owner);
        var to = await server.NewStoreAsync(owner);
        var created = await owner.CreateTransferAsync(new CreateTransferRequest(from.Id, to.Id, [new CreateTransferLineRequest(Guid.NewGuid(), null, 5m)]), default);

        // Accepting stamps AcceptedAtUtc; a second resolve, even a decline, is refused, so a
        // transfer is resolved only once.
        var accepted = await owner.ResolveTransferAsync(created.Id, new AcceptTransferRequest(true), default);

        Assert.Equal(TransferStatus.Requested, created.Status);
        Assert.Equal(TransferStatus.Accepted, (await owner.GetTransfersAsync(default)).Single(t => t.Id == created.Id).Status);
        Assert.NotNull(accepted.AcceptedAtUtc);
        await Assert.ThrowsAsync<CentralSyncException>(() => owner.ResolveTransferAsync(created.Id, new AcceptTransferRequest(false), default));
    }

    [Fact]
    public async Task Transfer_task_goes_through_approval_picking_and_ready_with_a_proof_photo()
    {
        var owner = await server.OwnerAsync();
        var warehouse = await server.NewStoreAsync(owner, PharmacyNodeKind.CentralWarehouse);
        var store = await server.NewStoreAsync(owner);
        var (picker, _) = await server.StaffAsync(owner, warehouse.Id, UserRole.Warehouse);
        // Badge counts are read first and compared as deltas because other tests on the shared
        // server create transfer tasks too.
        var before = await owner.GetTransferTaskBadgeAsync(default);
        var request = new CreateTransferTaskRequest(warehouse.Id, store.Id, "weekly", [new CreateTransferTaskLineRequest(Guid.NewGuid(), 12m)]);

        var task = await owner.CreateTransferTaskAsync(request, default);
        Assert.Equal(before.PendingApproval + 1, (await owner.GetTransferTaskBadgeAsync(default)).PendingApproval);
        // Picking can't start before the owner approves the task.
        await Assert.ThrowsAsync<CentralSyncException>(() => picker.StartPickingTransferTaskAsync(task.Id, default));
        await owner.ApproveTransferTaskAsync(task.Id, default);
        await picker.StartPickingTransferTaskAsync(task.Id, default);
        // Ready is refused right after picking starts; it succeeds once the line is picked at its
        // full 12 and a prepare photo is uploaded.
        await Assert.ThrowsAsync<CentralSyncException>(() => picker.ReadyTransferTaskAsync(task.Id, default));
        await picker.SetTransferTaskLinePickedAsync(task.Id, task.Lines[0].Id, new SetPickedLineRequest(12m), default);
        var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        // The photo is stored under the "prepare" kind and later fetched by the owner through the
        // task's PreparePhotoId.
        await picker.UploadTransferTaskPhotoAsync(task.Id, "prepare", jpeg, default);
        var ready = await picker.ReadyTransferTaskAsync(task.Id, default);

        Assert.Equal(("ready", 12m), (ready.Status, ready.Lines[0].PickedQuantityBase));
        Assert.Equal(jpeg, await owner.GetTransferTaskPhotoAsync(task.Id, ready.PreparePhotoId!.Value, default));
        Assert.Null(await owner.GetTransferTaskPhotoAsync(task.Id, Guid.NewGuid(), default));
        // The ready task adds one to the to-move badge.
        Assert.Equal(before.ToMove + 1, (await owner.GetTransferTaskBadgeAsync(default)).ToMove);

        // Two fresh tasks from the same request are declined and cancelled; the decline keeps its
        // reason, and statuses come back as lower-case strings.
        var declined = await owner.DeclineTransferTaskAsync((await owner.CreateTransferTaskAsync(request, default)).Id, new DeclineTransferTaskRequest("no stock"), default);
        var cancelled = await owner.CancelTransferTaskAsync((await owner.CreateTransferTaskAsync(request, default)).Id, default);
        Assert.Equal(("rejected", "no stock"), (declined.Status, declined.DeclineReason));
        Assert.Equal("cancelled", (await owner.GetTransferTasksAsync(default)).Single(t => t.Id == cancelled.Id).Status);
    }

    [Fact]
    public async Task Catalog_entries_are_submitted_once_and_wait_for_review()
    {
        var client = await server.OwnerAsync();
        var name = "Ibuprofen " + Guid.NewGuid().ToString("N")[..6];

        var created = await client.SubmitCatalogAsync(name, 12.5m, 20, "Farmak", default);
        // Different case, surrounding spaces, another price and manufacturer case still match the
        // first entry, so no new entry is created and the existing one is returned.
        var repeated = await client.SubmitCatalogAsync("  " + name.ToUpperInvariant() + " ", 13m, 20, "farmak", default);
        var found = await client.SearchCatalogAsync(name.Split(' ')[1], 10, default);

        Assert.True(created!.WasCreated);
        Assert.False(repeated!.WasCreated);
        Assert.Equal(created.Entry.Id, repeated.Entry.Id);
        // Searching by the random part of the name finds nothing, so submitted entries stay out of
        // search for now.
        Assert.Empty(found);
    }

    [Fact]
    public async Task Camera_registry_is_kept_and_frames_of_registered_cameras_are_relayed()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var camera = new CameraRegistryEntry(Guid.NewGuid(), "Door", "Hikvision", 1);
        var stranger = Guid.NewGuid();

        await owner.PushCameraRegistryAsync(store.Id, [camera], default);
        await owner.PushCameraFrameAsync(store.Id, camera.CameraId, [1, 2, 3], default);
        // A frame for a camera absent from the registry doesn't throw, but the server doesn't keep
        // it.
        await owner.PushCameraFrameAsync(store.Id, stranger, [4, 5, 6], default);

        var business = server.State.Businesses[server.BusinessId];
        // The server keeps running during the test, so its dictionaries are read under a lock on
        // the state object.
        lock (server.State)
        {
            Assert.Equal(camera, Assert.Single(business.Cameras[store.Id]));
            Assert.Equal(new byte[] { 1, 2, 3 }, business.CameraFrames[camera.CameraId].Jpeg);
            Assert.False(business.CameraFrames.ContainsKey(stranger));
        }
    }

    [Fact]
    public async Task AI_pairing_gives_a_fresh_key_for_a_store_of_the_business()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);

        var first = await owner.GenerateAiPairingKeyAsync(store.Id, default);
        var second = await owner.GenerateAiPairingKeyAsync(store.Id, default);

        // Each call gives a new code with a future expiry, and a store id outside the business is
        // refused.
        Assert.NotEqual(first.Code, second.Code);
        Assert.True(first.ExpiresAt > DateTimeOffset.UtcNow);
        await Assert.ThrowsAsync<CentralSyncException>(() => owner.GenerateAiPairingKeyAsync(Guid.NewGuid(), default));
    }
}
