#pragma warning disable 1591
namespace Ixroto.App.WinUI
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        /// <summary>
        /// MainWindow_obj1_Bindings
        /// </summary>
        private partial class MainWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Ixroto.App.WinUI.MainWindow.IMainWindow_Bindings
        {

            private void Update_CustomerDebtRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.CustomerDebtRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_CustomerDebtRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj85, obj, null);
                }
            }
            private void Update_ReportRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_ReportRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj88, obj, null);
                }
            }
            private void Update_FinanceEntryRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.FinanceRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_FinanceEntryRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj89, obj, null);
                }
            }
            private void Update_PurchaseRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.PurchaseRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_PurchaseRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj100, obj, null);
                }
            }
            private void Update_SupplierItemRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SupplierItemRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_SupplierItemRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj110, obj, null);
                }
            }
            private void Update_SupplierRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SupplierRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_SupplierRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj116, obj, null);
                }
            }
            private void Update_TransferRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.TransferRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_TransferRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj121, obj, null);
                }
            }
            private void Update_InventoryRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.InventoryRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_InventoryRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj123, obj, null);
                }
            }
            private void Update_StockLocationRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.StockLocationRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_StockLocationRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj125, obj, null);
                }
            }
            private void Update_CartRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.CartRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_CartRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj132, obj, null);
                }
            }
            private void Update_CatalogRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ProductRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_CatalogRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj145, obj, null);
                }
            }
            private void Update_ExpiringSoonRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ExpiryReminderRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_ExpiringSoonRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj153, obj, null);
                }
            }
            private void Update_ProductCategories(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_ProductCategories(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj164, obj, null);
                }
            }
            private void Update_SalesHistoryRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SaleSummaryRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_SalesHistoryRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj166, obj, null);
                }
            }
            private void Update_ProductCatalogRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ProductRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_ProductCatalogRows(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj169, obj, null);
                }
            }
            private void Update_DashboardMetrics(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardMetricRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_DashboardMetrics(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj175, obj, null);
                }
            }
            private void Update_DashboardLowStock(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardTableRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_DashboardLowStock(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj182, obj, null);
                }
            }
            private void Update_DashboardRecentSales(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardTableRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_DashboardRecentSales(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj185, obj, null);
                }
            }
            private void Update_NavItems(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.NavItemRow> obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_NavItems(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Ixroto.App.WinUI.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj205, obj, null);
                }
            }
            /// <summary>
            /// MainWindow_obj1_BindingsTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private partial class MainWindow_obj1_BindingsTracking
            {
                private global::System.WeakReference<MainWindow_obj1_Bindings> weakRefToBindingObj; 
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_AuditRows;
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_CashierAnalyticsRows;
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_SpecialOperationRows;
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_ActiveCashierRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.AnalyticsCardRow> cache_AnalyticsCards;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ComparisonMetricRow> cache_CompareMetricRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> cache_ExpiryRiskRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> cache_SupplierSalesRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> cache_ProductSalesRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> cache_MonthlySalesRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SupplierPayableRow> cache_SupplierPayableRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.CustomerDebtRow> cache_CustomerDebtRows;
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_ReportRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.FinanceRow> cache_FinanceEntryRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.PurchaseRow> cache_PurchaseRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SupplierItemRow> cache_SupplierItemRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SupplierRow> cache_SupplierRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.TransferRow> cache_TransferRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.InventoryRow> cache_InventoryRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.StockLocationRow> cache_StockLocationRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.CartRow> cache_CartRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ProductRow> cache_CatalogRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ExpiryReminderRow> cache_ExpiringSoonRows;
                private global::System.Collections.ObjectModel.ObservableCollection<string> cache_ProductCategories;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.SaleSummaryRow> cache_SalesHistoryRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ProductRow> cache_ProductCatalogRows;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardMetricRow> cache_DashboardMetrics;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardTableRow> cache_DashboardLowStock;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.DashboardTableRow> cache_DashboardRecentSales;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.NavItemRow> cache_NavItems;

                public MainWindow_obj1_BindingsTracking(MainWindow_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainWindow_obj1_Bindings>(obj);
                }

                public MainWindow_obj1_Bindings TryGetBindingObject()
                {
                    MainWindow_obj1_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_AuditRows(null);
                    UpdateChildListeners_CashierAnalyticsRows(null);
                    UpdateChildListeners_SpecialOperationRows(null);
                    UpdateChildListeners_ActiveCashierRows(null);
                    UpdateChildListeners_AnalyticsCards(null);
                    UpdateChildListeners_CompareMetricRows(null);
                    UpdateChildListeners_ExpiryRiskRows(null);
                    UpdateChildListeners_SupplierSalesRows(null);
                    UpdateChildListeners_ProductSalesRows(null);
                    UpdateChildListeners_MonthlySalesRows(null);
                    UpdateChildListeners_SupplierPayableRows(null);
                    UpdateChildListeners_CustomerDebtRows(null);
                    UpdateChildListeners_ReportRows(null);
                    UpdateChildListeners_FinanceEntryRows(null);
                    UpdateChildListeners_PurchaseRows(null);
                    UpdateChildListeners_SupplierItemRows(null);
                    UpdateChildListeners_SupplierRows(null);
                    UpdateChildListeners_TransferRows(null);
                    UpdateChildListeners_InventoryRows(null);
                    UpdateChildListeners_StockLocationRows(null);
                    UpdateChildListeners_CartRows(null);
                    UpdateChildListeners_CatalogRows(null);
                    UpdateChildListeners_ExpiringSoonRows(null);
                    UpdateChildListeners_ProductCategories(null);
                    UpdateChildListeners_SalesHistoryRows(null);
                    UpdateChildListeners_ProductCatalogRows(null);
                    UpdateChildListeners_DashboardMetrics(null);
                    UpdateChildListeners_DashboardLowStock(null);
                    UpdateChildListeners_DashboardRecentSales(null);
                    UpdateChildListeners_NavItems(null);
                }

                public void PropertyChanged_AuditRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_AuditRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_AuditRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj)
                {
                    if (obj != this.cache_AuditRows)
                    {
                        if (this.cache_AuditRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_AuditRows).PropertyChanged -= PropertyChanged_AuditRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_AuditRows).CollectionChanged -= CollectionChanged_AuditRows;
                            this.cache_AuditRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_AuditRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_AuditRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_AuditRows;
                        }
                    }
                }

                public void PropertyChanged_CashierAnalyticsRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_CashierAnalyticsRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_CashierAnalyticsRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj)
                {
                    if (obj != this.cache_CashierAnalyticsRows)
                    {
                        if (this.cache_CashierAnalyticsRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_CashierAnalyticsRows).PropertyChanged -= PropertyChanged_CashierAnalyticsRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_CashierAnalyticsRows).CollectionChanged -= CollectionChanged_CashierAnalyticsRows;
                            this.cache_CashierAnalyticsRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_CashierAnalyticsRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_CashierAnalyticsRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_CashierAnalyticsRows;
                        }
                    }
                }

                public void PropertyChanged_SpecialOperationRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_SpecialOperationRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_SpecialOperationRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj)
                {
                    if (obj != this.cache_SpecialOperationRows)
                    {
                        if (this.cache_SpecialOperationRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_SpecialOperationRows).PropertyChanged -= PropertyChanged_SpecialOperationRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_SpecialOperationRows).CollectionChanged -= CollectionChanged_SpecialOperationRows;
                            this.cache_SpecialOperationRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_SpecialOperationRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_SpecialOperationRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_SpecialOperationRows;
                        }
                    }
                }

                public void PropertyChanged_ActiveCashierRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_ActiveCashierRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_ActiveCashierRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj)
                {
                    if (obj != this.cache_ActiveCashierRows)
                    {
                        if (this.cache_ActiveCashierRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ActiveCashierRows).PropertyChanged -= PropertyChanged_ActiveCashierRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_ActiveCashierRows).CollectionChanged -= CollectionChanged_ActiveCashierRows;
                            this.cache_ActiveCashierRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ActiveCashierRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ActiveCashierRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_ActiveCashierRows;
                        }
                    }
                }

                public void PropertyChanged_AnalyticsCards(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_AnalyticsCards(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_AnalyticsCards(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.AnalyticsCardRow> obj)
                {
                    if (obj != this.cache_AnalyticsCards)
                    {
                        if (this.cache_AnalyticsCards != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_AnalyticsCards).PropertyChanged -= PropertyChanged_AnalyticsCards;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_AnalyticsCards).CollectionChanged -= CollectionChanged_AnalyticsCards;
                            this.cache_AnalyticsCards = null;
                        }
                        if (obj != null)
                        {
                            this.cache_AnalyticsCards = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_AnalyticsCards;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_AnalyticsCards;
                        }
                    }
                }

                public void PropertyChanged_CompareMetricRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_CompareMetricRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_CompareMetricRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.ComparisonMetricRow> obj)
                {
                    if (obj != this.cache_CompareMetricRows)
                    {
                        if (this.cache_CompareMetricRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_CompareMetricRows).PropertyChanged -= PropertyChanged_CompareMetricRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_CompareMetricRows).CollectionChanged -= CollectionChanged_CompareMetricRows;
                            this.cache_CompareMetricRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_CompareMetricRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_CompareMetricRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_CompareMetricRows;
                        }
                    }
                }

                public void PropertyChanged_ExpiryRiskRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_ExpiryRiskRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_ExpiryRiskRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> obj)
                {
                    if (obj != this.cache_ExpiryRiskRows)
                    {
                        if (this.cache_ExpiryRiskRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ExpiryRiskRows).PropertyChanged -= PropertyChanged_ExpiryRiskRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_ExpiryRiskRows).CollectionChanged -= CollectionChanged_ExpiryRiskRows;
                            this.cache_ExpiryRiskRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ExpiryRiskRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ExpiryRiskRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_ExpiryRiskRows;
                        }
                    }
                }

                public void PropertyChanged_SupplierSalesRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_SupplierSalesRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_SupplierSalesRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> obj)
                {
                    if (obj != this.cache_SupplierSalesRows)
                    {
                        if (this.cache_SupplierSalesRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_SupplierSalesRows).PropertyChanged -= PropertyChanged_SupplierSalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_SupplierSalesRows).CollectionChanged -= CollectionChanged_SupplierSalesRows;
                            this.cache_SupplierSalesRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_SupplierSalesRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_SupplierSalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_SupplierSalesRows;
                        }
                    }
                }

                public void PropertyChanged_ProductSalesRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_ProductSalesRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_ProductSalesRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> obj)
                {
                    if (obj != this.cache_ProductSalesRows)
                    {
                        if (this.cache_ProductSalesRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ProductSalesRows).PropertyChanged -= PropertyChanged_ProductSalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_ProductSalesRows).CollectionChanged -= CollectionChanged_ProductSalesRows;
                            this.cache_ProductSalesRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ProductSalesRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ProductSalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_ProductSalesRows;
                        }
                    }
                }

                public void PropertyChanged_MonthlySalesRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_MonthlySalesRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }

                public void UpdateChildListeners_MonthlySalesRows(global::System.Collections.ObjectModel.ObservableCollection<global::Ixroto.App.WinUI.MetricBarRow> obj)
                {
                    if (obj != this.cache_MonthlySalesRows)
                    {
                        if (this.cache_MonthlySalesRows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_MonthlySalesRows).PropertyChanged -= PropertyChanged_MonthlySalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_MonthlySalesRows).CollectionChanged -= CollectionChanged_MonthlySalesRows;
                            this.cache_MonthlySalesRows = null;
                        }
                        if (obj != null)
                        {
                            this.cache_MonthlySalesRows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MonthlySalesRows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_MonthlySalesRows;
                        }
                    }
                }

                public void PropertyChanged_SupplierPayableRows(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                        }
                    }
                }

                public void CollectionChanged_SupplierPayableRows(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                    }
                }
            }
        }
    }
}

#pragma warning restore 1591
