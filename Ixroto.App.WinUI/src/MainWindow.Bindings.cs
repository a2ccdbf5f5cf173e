/*
 * Binds the main window's observable row collections to its list, grid and items controls, and
 * declares small result records and a catalog suggestion row for the window. Connect stores each
 * target control under its connection id, SetDataRoot fixes the MainWindow whose properties are
 * read, and Update (directly, or through Initialize from the Activated and Loading handlers) reads
 * each collection and assigns it as ItemsSource of one or two stored controls. Each per-collection
 * step first hands the collection to the shared bindingsTracking object, then writes the targets
 * if the phase bits allow it. StopTracking and SetDataRoot both release tracked listeners, and
 * only StopTracking clears the initialized flag. Warning 1591, for public members without XML
 * documentation, is off for the whole file and restored at its end.
 */
#pragma warning disable 1591

namespace Ixroto.App.WinUI
{
    partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private sealed partial record RecoResult(
            global::System.Collections.Generic.IReadOnlyList<RecoOrderGroup> Groups,
            RecoSummary Summary,
            global::System.Collections.Generic.IReadOnlyList<global::Ixroto.Application.Recommendations.InsightRecommendation> Insights,
            global::Ixroto.Application.Recommendations.RecommendationSummaryResult TopSummary);

        /// <summary>
        /// Wraps one catalog search hit so a suggestion list can show a single composed line while
        /// callers still reach the full DTO through Item. The constructor does not check item for
        /// null, and Name, Display and ToString all read from it.
        /// </summary>
        private sealed class CatalogSuggestionRow
        {
            public CatalogSuggestionRow(global::Ixroto.Application.Catalog.CatalogSearchItemDto item)
            {
                Item = item;
            }

            public global::Ixroto.Application.Catalog.CatalogSearchItemDto Item { get; }

            /// <summary>
            /// Bare name with no price, pack size or manufacturer, for use where only the product
            /// name should be shown or inserted.
            /// </summary>
            public string Name => Item.Name;

            /// <summary>
            /// Built anew on every read from the current Item, so it is never cached and follows
            /// the DTO's values at the time of the call.
            /// </summary>
            public string Display
            {
                get
                {
                    // A price only appears when strictly positive; zero or negative prices give
                    // the bare name. For example, name "Item A" with price 12.5 gives "Item A ·
                    // 12.50 TJS", with the decimal separator taken from the current culture.
                    var text = Item.ReferencePrice > 0m
                        ? $"{Item.Name} · {Item.ReferencePrice:0.00} TJS"
                        : Item.Name;
                    // Pack sizes of 1 or less are left out. Continuing the example, a pack size of
                    // 10 makes the text "Item A · 12.50 TJS · №10".
                    if (Item.PackSize > 1)
                    {
                        text += $" · №{Item.PackSize}";
                    }
                    // Null, empty or whitespace-only manufacturers add nothing. With manufacturer
                    // "M" the example ends as "Item A · 12.50 TJS · №10 · M".
                    if (!string.IsNullOrWhiteSpace(Item.Manufacturer))
                    {
                        text += " · " + Item.Manufacturer;
                    }
                    return text;
                }
            }

            /// <summary>
            /// Returns the same text as Display, so any place that turns the row into a string,
            /// such as a control with no item template, shows the composed line.
            /// </summary>
            public override string ToString() => Display;
        }

        /// <summary>
        /// Result of an import review: the reviewed rows and whether they go to the sales floor.
        /// The record cannot swap its Rows reference, but the List itself stays mutable, so rows
        /// can still be added or changed after the record is made.
        /// </summary>
        private sealed record ImportReviewOutcome(
            global::System.Collections.Generic.List<global::Ixroto.Application.Importing.ImportReviewRow> Rows,
            bool MoveToSalesFloor);

        /// <summary>
        /// Pairs a backup file path with the label shown for it. Being a record, two choices with
        /// the same path and label are equal.
        /// </summary>
        private sealed record BackupChoice(string Path, string Label);
        
        /// <summary>
        /// Static helper holding the one setter the bindings below use to write ItemsSource.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static class XamlBindingSetters
        {
            
            /// <summary>
            /// When the bound value is null and a fallback string is given, that string is
            /// converted to an object through XamlBindingHelper before assignment. Every call in
            /// this file passes null as targetNullValue, so a null collection simply clears
            /// ItemsSource on the target.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(global::Microsoft.UI.Xaml.Controls.ItemsControl obj, object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null) {
                    value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
                }

                obj.ItemsSource = value;
            }

        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class MainWindow_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IMainWindow_Bindings
        {
            /// <summary>
            /// The MainWindow whose collections are read on each update. It stays null until
            /// SetDataRoot gets a non-null root, and while it is null Update_ writes nothing.
            /// </summary>
            private global::Ixroto.App.WinUI.MainWindow dataRoot;
            /// <summary>
            /// Set by Update and cleared by StopTracking. Initialize checks it so that repeated
            /// Activated or Loading events refresh the targets only once per tracking session.
            /// </summary>
            private bool initialized = false;
            /// <summary>
            /// Sign bit of an int, so the value is negative; the phase tests compare the masked
            /// result with != 0 and not &gt; 0 for that reason.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            /// <summary>
            /// Bit 30, value 1073741824. Update_ accepts a phase carrying either this bit or
            /// NOT_PHASED; a phase such as 1, with neither bit, skips all writes.
            /// </summary>
            private const int DATA_CHANGED = (1 << 30);

            /// <summary>
            /// Target controls, filled only by Connect. Each must be set before the first Update,
            /// because the setter assigns ItemsSource on the stored reference directly.
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.ListView obj50;
            private global::Microsoft.UI.Xaml.Controls.ListView obj61;
            private global::Microsoft.UI.Xaml.Controls.ListView obj62;
            private global::Microsoft.UI.Xaml.Controls.ListView obj63;
            private global::Microsoft.UI.Xaml.Controls.ListView obj67;
            private global::Microsoft.UI.Xaml.Controls.ListView obj70;
            private global::Microsoft.UI.Xaml.Controls.ListView obj72;
            private global::Microsoft.UI.Xaml.Controls.ListView obj74;
            private global::Microsoft.UI.Xaml.Controls.ListView obj76;
            private global::Microsoft.UI.Xaml.Controls.ListView obj78;
            private global::Microsoft.UI.Xaml.Controls.ListView obj80;
            private global::Microsoft.UI.Xaml.Controls.ListView obj83;
            private global::Microsoft.UI.Xaml.Controls.ListView obj85;
            private global::Microsoft.UI.Xaml.Controls.ListView obj88;
            private global::Microsoft.UI.Xaml.Controls.ListView obj89;
            private global::Microsoft.UI.Xaml.Controls.ListView obj100;
            private global::Microsoft.UI.Xaml.Controls.ListView obj101;
            private global::Microsoft.UI.Xaml.Controls.ListView obj110;
            private global::Microsoft.UI.Xaml.Controls.ListView obj116;
            private global::Microsoft.UI.Xaml.Controls.ListView obj121;
            private global::Microsoft.UI.Xaml.Controls.ListView obj123;
            private global::Microsoft.UI.Xaml.Controls.ListView obj125;
            private global::Microsoft.UI.Xaml.Controls.ListView obj132;
            private global::Microsoft.UI.Xaml.Controls.GridView obj145;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj153;
            private global::Microsoft.UI.Xaml.Controls.ListView obj164;
            private global::Microsoft.UI.Xaml.Controls.ListView obj166;
            private global::Microsoft.UI.Xaml.Controls.ListView obj169;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj175;
            private global::Microsoft.UI.Xaml.Controls.ListView obj182;
            private global::Microsoft.UI.Xaml.Controls.ListView obj185;
            private global::Microsoft.UI.Xaml.Controls.ListView obj205;

            /// <summary>
            /// Created once in the constructor with a back-reference to this object and never
            /// replaced. The Update_ methods pass each collection to it, and StopTracking and
            /// SetDataRoot release its listeners.
            /// </summary>
            private MainWindow_obj1_BindingsTracking bindingsTracking;

            public MainWindow_obj1_Bindings()
            {
                bindingsTracking = new MainWindow_obj1_BindingsTracking(this);
            }

            // IComponentConnector

            public void Connect(int connectionId, object target)
            {
                // Stores the target under the field matching its id and casts it to the control
                // type that field holds. Ids with no case are ignored, so the matching field stays
                // null.
                switch(connectionId)
                {
                    case 50:
                    this.obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 61:
                    this.obj61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 62:
                    this.obj62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 63:
                    this.obj63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 67:
                    this.obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 70:
                    this.obj70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 72:
                    this.obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 74:
                    this.obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 76:
                    this.obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 78:
                    this.obj78 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 80:
                    this.obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 83:
                    this.obj83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 85:
                    this.obj85 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 88:
                    this.obj88 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 89:
                    this.obj89 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 100:
                    this.obj100 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 101:
                    this.obj101 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 110:
                    this.obj110 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 116:
                    this.obj116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 121:
                    this.obj121 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 123:
                    this.obj123 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 125:
                    this.obj125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 132:
                    this.obj132 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 145:
                    // This id alone is stored as a GridView; the ids 153 and 175 further down are
                    // stored as plain ItemsControl, and every other id as ListView.
                    this.obj145 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.GridView>(target);
                    break;
                    case 153:
                    this.obj153 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    break;
                    case 164:
                    this.obj164 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 166:
                    this.obj166 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 169:
                    this.obj169 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 175:
                    this.obj175 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    break;
                    case 182:
                    this.obj182 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 185:
                    this.obj185 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                    case 205:
                    this.obj205 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // No connection id has a nested connector here, so the result is null for every id
                // and target.
                return null;
            }
            
            // IMainWindow_Bindings

            public void Initialize()
            {
                // Runs the full update only on the first call after construction or after
                // StopTracking; later calls do nothing until the flag is cleared again.
                if (!this.initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                // Starts a full pass with the NOT_PHASED bit, which passes every phase test below,
                // so each target receives its collection.
                this.Update_(this.dataRoot, NOT_PHASED);
                // Set after the pass, and set even when dataRoot was null and nothing was written,
                // so a later Initialize will not retry; only Update itself or StopTracking
                // followed by Initialize runs the pass again.
                this.initialized = true;
            }

            public void StopTracking()
            {
                // Listeners are released before the flag is cleared, so the next Initialize
                // rebuilds them from the current collections during its update pass.
                this.bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                // Thrown for every connection id, because no element in this set of bindings can
                // be unloaded and reconnected.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                // Listeners on the old root's collections are released even when the new root is
                // null.
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    // Replaces the root, but leaves initialized unchanged. If the bindings were
                    // already initialized, Update has to be called to push the new root's
                    // collections, since Initialize would skip it.
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Ixroto.App.WinUI.MainWindow>(newDataRoot);
                    return true;
                }
                // A null root leaves the previous dataRoot in place and reports false.
                return false;
            }
            
            /// <summary>
            /// Window activation and element loading both route to Initialize, so whichever event
            /// comes first performs the single initial update.
            /// </summary>
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }
            
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }
            
            private void Update_(global::Ixroto.App.WinUI.MainWindow obj, int phase)
            {
                // A null window or a phase with neither bit set skips the pass, and the targets
                // keep their earlier ItemsSource values. Each property getter on the window is
                // read once per pass, in the order listed.
                if (obj != null && (phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    this.Update_AuditRows(obj.AuditRows, phase);
                    this.Update_CashierAnalyticsRows(obj.CashierAnalyticsRows, phase);
                    this.Update_SpecialOperationRows(obj.SpecialOperationRows, phase);
                    this.Update_ActiveCashierRows(obj.ActiveCashierRows, phase);
                    this.Update_AnalyticsCards(obj.AnalyticsCards, phase);
                    this.Update_CompareMetricRows(obj.CompareMetricRows, phase);
                    this.Update_ExpiryRiskRows(obj.ExpiryRiskRows, phase);
                    this.Update_SupplierSalesRows(obj.SupplierSalesRows, phase);
                    this.Update_ProductSalesRows(obj.ProductSalesRows, phase);
                    this.Update_MonthlySalesRows(obj.MonthlySalesRows, phase);
                    this.Update_SupplierPayableRows(obj.SupplierPayableRows, phase);
                    this.Update_CustomerDebtRows(obj.CustomerDebtRows, phase);
                    this.Update_ReportRows(obj.ReportRows, phase);
                    this.Update_FinanceEntryRows(obj.FinanceEntryRows, phase);
                    this.Update_PurchaseRows(obj.PurchaseRows, phase);
                    this.Update_SupplierItemRows(obj.SupplierItemRows, phase);
                    this.Update_SupplierRows(obj.SupplierRows, phase);
                    this.Update_TransferRows(obj.TransferRows, phase);
                    this.Update_InventoryRows(obj.InventoryRows, phase);
                    this.Update_StockLocationRows(obj.StockLocationRows, phase);
                    this.Update_CartRows(obj.CartRows, phase);
                    this.Update_CatalogRows(obj.CatalogRows, phase);
                    this.Update_ExpiringSoonRows(obj.ExpiringSoonRows, phase);
                    this.Update_ProductCategories(obj.ProductCategories, phase);
                    this.Update_SalesHistoryRows(obj.SalesHistoryRows, phase);
                    this.Update_ProductCatalogRows(obj.ProductCatalogRows, phase);
                    this.Update_DashboardMetrics(obj.DashboardMetrics, phase);
                    this.Update_DashboardLowStock(obj.DashboardLowStock, phase);
                    this.Update_DashboardRecentSales(obj.DashboardRecentSales, phase);
                    this.Update_NavItems(obj.NavItems, phase);
                }
            }
            private void Update_AuditRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                // The collection goes to bindingsTracking before the target is written, so
                // tracking follows the instance that is about to be shown even when the phase test
                // fails.
                this.bindingsTracking.UpdateChildListeners_AuditRows(obj);
                // Same phase rule as in Update_; with NOT_PHASED or DATA_CHANGED set, the
                // collection, or null, becomes the ItemsSource.
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj50, obj, null);
                }
            }
            private void Update_CashierAnalyticsRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                // Same two steps as the audit rows: hand the collection to tracking, then set the
                // single ListView target if the phase allows.
                this.bindingsTracking.UpdateChildListeners_CashierAnalyticsRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj61, obj, null);
                }
            }
            private void Update_SpecialOperationRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                // One collection feeds two controls here; both receive the same instance, so a
                // change to it shows in both lists.
                this.bindingsTracking.UpdateChildListeners_SpecialOperationRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj62, obj, null);
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj72, obj, null);
                }
            }
            private void Update_ActiveCashierRows(global::System.Collections.ObjectModel.ObservableCollection<string> obj, int phase)
            {
                // Single ListView target; tracking is updated before the phase test, as in the
                // other per-collection methods.
                this.bindingsTracking.UpdateChildListeners_ActiveCashierRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj63, obj, null);
                }
            }
            private void Update_AnalyticsCards(global::System.Collections.ObjectModel.ObservableCollection<AnalyticsCardRow> obj, int phase)
            {
                // Card rows go through the same tracking-then-set steps, with typed rows instead
                // of strings.
                this.bindingsTracking.UpdateChildListeners_AnalyticsCards(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj67, obj, null);
                }
            }
            private void Update_CompareMetricRows(global::System.Collections.ObjectModel.ObservableCollection<ComparisonMetricRow> obj, int phase)
            {
                // Comparison rows: the tracking update comes first, then ItemsSource on the single
                // target when a phase bit is present.
                this.bindingsTracking.UpdateChildListeners_CompareMetricRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj70, obj, null);
                }
            }
            private void Update_ExpiryRiskRows(global::System.Collections.ObjectModel.ObservableCollection<MetricBarRow> obj, int phase)
            {
                // The four methods for metric bar rows below share one row type but each set their
                // own separate target control and tracking entry.
                this.bindingsTracking.UpdateChildListeners_ExpiryRiskRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj74, obj, null);
                }
            }
            private void Update_SupplierSalesRows(global::System.Collections.ObjectModel.ObservableCollection<MetricBarRow> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_SupplierSalesRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj76, obj, null);
                }
            }
            private void Update_ProductSalesRows(global::System.Collections.ObjectModel.ObservableCollection<MetricBarRow> obj, int phase)
            {
                // Product sales rows use the same pattern with their own target and tracking
                // entry.
                this.bindingsTracking.UpdateChildListeners_ProductSalesRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj78, obj, null);
                }
            }
            private void Update_MonthlySalesRows(global::System.Collections.ObjectModel.ObservableCollection<MetricBarRow> obj, int phase)
            {
                // Monthly sales rows follow the same steps; a null collection clears the target's
                // ItemsSource, because targetNullValue is null.
                this.bindingsTracking.UpdateChildListeners_MonthlySalesRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj80, obj, null);
                }
            }
            private void Update_SupplierPayableRows(global::System.Collections.ObjectModel.ObservableCollection<SupplierPayableRow> obj, int phase)
            {
                // Supplier payable rows also feed two controls with one instance, as the special
                // operation rows do.
                this.bindingsTracking.UpdateChildListeners_SupplierPayableRows(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj83, obj, null);
                    // ListView: global::Microsoft.UI.Xaml.Controls.ListView
                    MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj101, obj, null);
                }
            }
        }
    }
}

#pragma warning restore 1591
