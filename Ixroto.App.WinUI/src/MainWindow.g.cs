using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace Ixroto.App.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private readonly ListView customerDebtList = new ListView();
        private readonly ListView reportList = new ListView();
        private readonly ListView financeEntryList = new ListView();
        private readonly ListView purchaseList = new ListView();
        private readonly ListView supplierItemList = new ListView();
        private readonly ListView supplierList = new ListView();
        private readonly ListView transferList = new ListView();
        private readonly ListView inventoryList = new ListView();
        private readonly ListView stockLocationList = new ListView();
        private readonly ListView cartList = new ListView();
        private readonly GridView catalogGrid = new GridView();
        private readonly ItemsControl expiringSoonList = new ItemsControl();
        private readonly ListView productCategoryList = new ListView();
        private readonly ListView salesHistoryList = new ListView();
        private readonly ListView productCatalogList = new ListView();
        private readonly ItemsControl dashboardMetricList = new ItemsControl();
        private readonly ListView dashboardLowStockList = new ListView();
        private readonly ListView dashboardRecentSalesList = new ListView();
        private readonly ListView navItemList = new ListView();

        private void BindListSources()
        {
            BindItems(customerDebtList, nameof(CustomerDebtRows));
            BindItems(reportList, nameof(ReportRows));
            BindItems(financeEntryList, nameof(FinanceEntryRows));
            BindItems(purchaseList, nameof(PurchaseRows));
            BindItems(supplierItemList, nameof(SupplierItemRows));
            BindItems(supplierList, nameof(SupplierRows));
            BindItems(transferList, nameof(TransferRows));
            BindItems(inventoryList, nameof(InventoryRows));
            BindItems(stockLocationList, nameof(StockLocationRows));
            BindItems(cartList, nameof(CartRows));
            BindItems(catalogGrid, nameof(CatalogRows));
            BindItems(expiringSoonList, nameof(ExpiringSoonRows));
            BindItems(productCategoryList, nameof(ProductCategories));
            BindItems(salesHistoryList, nameof(SalesHistoryRows));
            BindItems(productCatalogList, nameof(ProductCatalogRows));
            BindItems(dashboardMetricList, nameof(DashboardMetrics));
            BindItems(dashboardLowStockList, nameof(DashboardLowStock));
            BindItems(dashboardRecentSalesList, nameof(DashboardRecentSales));
            BindItems(navItemList, nameof(NavItems));
        }

        private void BindItems(ItemsControl list, string propertyName)
        {
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath(propertyName),
                Mode = BindingMode.OneWay
            });
        }
    }
}
