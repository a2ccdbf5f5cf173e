using Ixroto.App.WinUI;

namespace Ixroto.Tests.Pos;

/// <summary>
/// Opening another pharmacy's POS window from the chain panel: OpenStorePos starts this
/// program again with IXROTO_BUSINESS_ID and IXROTO_STORE_ID, and the new window's
/// RuntimeStoreContext.Load takes the store from them and opens that store's own database.
/// </summary>
public sealed class OtherPharmacyWindowTests
{
    [Fact]
    public void The_other_pharmacys_window_works_in_that_store_with_its_own_database()
    {
        var appData = Path.Combine(Path.GetTempPath(), $"ixroto-pos-{Guid.NewGuid():N}");
        var business = Guid.NewGuid();
        var otherStore = Guid.NewGuid();
        var saved = (Environment.GetEnvironmentVariable("IXROTO_BUSINESS_ID"), Environment.GetEnvironmentVariable("IXROTO_STORE_ID"));
        try
        {
            Environment.SetEnvironmentVariable("IXROTO_BUSINESS_ID", business.ToString());
            Environment.SetEnvironmentVariable("IXROTO_STORE_ID", otherStore.ToString());

            var context = RuntimeStoreContext.Load(appData);

            Assert.Equal((business, otherStore), (context.BusinessId, context.StoreId));
            Assert.Equal(Path.Combine(appData, "stores", business.ToString("N"), otherStore.ToString("N"), "ixroto-local.db"), context.LocalDatabasePath);
            Assert.True(Directory.Exists(Path.GetDirectoryName(context.LocalDatabasePath)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXROTO_BUSINESS_ID", saved.Item1);
            Environment.SetEnvironmentVariable("IXROTO_STORE_ID", saved.Item2);
            Directory.Delete(appData, recursive: true);
        }
    }
}
