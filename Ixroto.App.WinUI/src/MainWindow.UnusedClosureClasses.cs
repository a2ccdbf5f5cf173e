/*
 * Nested helper types of MainWindow that hold the state and event handlers of several dialogs and
 * queries. The face enrollment handlers start a FaceEnrollmentCapture, publish it through
 * Owner.faceEnrollment, update a progress bar from its callbacks and cancel it when the dialog
 * closes. The store contact and marketplace order forms check their input, then call
 * Owner.syncClient while holding a ContentDialog deferral, and show errors inside the dialog. The
 * other small classes carry captured values into row click handlers, LINQ predicates and
 * projections used when building recommendations, lot lists and sale lookups.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Windowing;
using System.Threading;
using System.Net.Http;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Graphics;
using PrintDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using DragEventArgs = Microsoft.UI.Xaml.DragEventArgs;
using Ixroto.Application.FaceRecognition;
using System.Windows.Input;
using Ixroto.Application.Recommendations;
using Ixroto.Application.Security;
using Ixroto.Application.Suppliers;
using Ixroto.Domain.Security;
using Ixroto.Licensing;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml.Media.Animation;
using QRCoder;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Handlers of the employee face enrollment dialog.</summary>
    private sealed partial class FaceEnrollmentDialog
    {
        /// <summary>
        /// The number of samples a full enrollment shows. Progress is written as
        /// captured/TargetSamples, and completion forces the bar and text to this value whatever
        /// count the capture reported last.
        /// </summary>
        private const int TargetSamples = 10;

        /// <summary>
        /// Only recomputes button and label state. UpdateState is also called after an enrollment
        /// finishes and after a deletion, so the visible state follows enrolledNow.
        /// </summary>
        internal void OnEmployeeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// Setting Cancel keeps the dialog open so the capture progress stays visible. The guard
        /// returns when no employee is selected or when Owner.faceEnrollment already holds a
        /// capture, so only one capture runs at a time.
        /// </summary>
        internal void OnStartCaptureClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;
            if (employeeBox.SelectedIndex < 0 || Owner.faceEnrollment != null)
                return;

            var selected = employees[employeeBox.SelectedIndex];
            // The capture gets the owner's DispatcherQueue, and the progress and failure callbacks
            // are routed to this dialog's report methods.
            var capture = new FaceEnrollmentCapture(selected.Id, selected.DisplayName, Owner.DispatcherQueue)
            {
                OnProgress = ReportCaptureProgress,
                OnFailed = ReportCaptureFailed,
            };
            // OnCompleted is assigned after construction because the lambda reads the capture's
            // own UserId, DisplayName and Samples.
            capture.OnCompleted = () =>
            {
                progressBar.Value = TargetSamples;
                progressText.Text = $"{TargetSamples}/{TargetSamples}";
                guidance.Text = $"Готово! Лицо сотрудника «{capture.DisplayName}» записано.";
                dialog.IsPrimaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
                dialog.IsSecondaryButtonEnabled = true;
                // Drops any earlier record for the same user before appending the new one, so
                // re-enrolling replaces rather than duplicates. For example, [A, B] with B
                // re-enrolled becomes [A, new B].
                enrolledNow = enrolledNow
                    .Where(r => r.UserId != capture.UserId)
                    .Append(new FaceTemplateRecord(
                        capture.UserId,
                        capture.DisplayName,
                        new PersonTemplates(capture.UserId, capture.Samples),
                        DateTimeOffset.UtcNow))
                    .ToList();
                UpdateState();
                Owner.ShowAction($"Лицо записано: {capture.DisplayName}.");
            };

            // Resets progress and locks the buttons and the employee picker while capturing, so
            // the selected employee cannot change mid-capture. On failure only the primary button
            // and the picker come back; completion re-enables all three.
            progressBar.Value = 0;
            progressText.Text = $"0/{TargetSamples}";
            guidance.Text = "Смотрите в камеру…";
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            employeeBox.IsEnabled = false;
            // Publishing the capture is the last step. OnDialogClosed reads this same field to
            // cancel it.
            Owner.faceEnrollment = capture;
        }

        /// <summary>
        /// For example, captured = 4 shows "4/10" and moves the bar to 4; the guidance line is
        /// replaced with the capture's text.
        /// </summary>
        internal void ReportCaptureProgress(int captured, string text)
        {
            progressBar.Value = captured;
            progressText.Text = $"{captured}/{TargetSamples}";
            guidance.Text = text;
        }

        /// <summary>
        /// The bar and counter keep their last values; only the message changes and the start
        /// controls are re-enabled.
        /// </summary>
        internal void ReportCaptureFailed(string message)
        {
            guidance.Text = message;
            dialog.IsPrimaryButtonEnabled = true;
            employeeBox.IsEnabled = true;
        }

        /// <summary>
        /// Cancel is set before the await so the dialog stays open. If the delete throws,
        /// enrolledNow and the dirty flag are left untouched and the error text goes to guidance.
        /// </summary>
        internal async void OnDeleteFaceClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;
            if (employeeBox.SelectedIndex < 0)
                return;

            var selected = employees[employeeBox.SelectedIndex];
            try
            {
                await Owner.FaceStore.DeleteFaceTemplatesAsync(selected.Id, CancellationToken.None);
                // Marks the owner's cached face templates as stale after the stored ones were
                // removed.
                Owner.faceTemplatesDirty = true;
                enrolledNow = enrolledNow.Where(r => r.UserId != selected.Id).ToList();
                UpdateState();
                guidance.Text = $"Данные лица сотрудника «{selected.DisplayName}» удалены.";
                Owner.ShowAction($"Данные лица удалены: {selected.DisplayName}.");
            }
            catch (Exception ex)
            {
                guidance.Text = "Не удалось удалить данные лица: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs however the dialog closes. It flags any running capture as cancelled and clears the
        /// shared slot, so a later dialog can start a new capture.
        /// </summary>
        internal void OnDialogClosed(ContentDialog sender, ContentDialogClosedEventArgs e)
        {
            var capture = Owner.faceEnrollment;
            if (capture != null)
            {
                capture.Cancelled = true;
                Owner.faceEnrollment = null;
            }
        }
    }

    /// <summary>State shared by the marketplace supplier picker.</summary>
    private sealed class SupplierPickerScope
    {
        /// <summary>
        /// Remains null unless a row's pick button was clicked before the dialog closed.
        /// </summary>
        public MarketplaceSupplierDto Picked;
        public ContentDialog Dialog;
    }

    /// <summary>One supplier row of the picker.</summary>
    private sealed class SupplierPickerEntry
    {
        public MarketplaceSupplierDto Current;
        public SupplierPickerScope Scope;

        /// <summary>
        /// Stores the row's supplier first, then hides the dialog; Dialog may be null, in which
        /// case only the pick is recorded.
        /// </summary>
        internal void OnPickClick(object sender, RoutedEventArgs e)
        {
            Scope.Picked = Current;
            Scope.Dialog?.Hide();
        }
    }

    /// <summary>Saves the store's address and phone from the contact dialog.</summary>
    private sealed class StoreContactEditor
    {
        public TextBlock ErrorText;
        public TextBox AddressBox;
        public TextBox PhoneBox;
        public MainWindow Owner;
        public bool Saved;

        /// <summary>
        /// Both fields must be non-blank or the dialog stays open with a message. The deferral
        /// holds the close until the server call ends and is completed in finally on every path.
        /// Saved becomes true only when the call returns without throwing.
        /// </summary>
        internal async void OnSaveClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(AddressBox.Text) || string.IsNullOrWhiteSpace(PhoneBox.Text))
            {
                ErrorText.Text = "Заполните и адрес, и телефон.";
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                // Trimmed values are sent; the boxes themselves keep what the user typed.
                await Owner.syncClient.UpdateStoreContactAsync(
                    Owner.storeId,
                    new UpdateStoreContactRequest(AddressBox.Text.Trim(), PhoneBox.Text.Trim()),
                    CancellationToken.None);
                Saved = true;
            }
            catch (Ixroto.Application.ApiRuleException ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не удалось сохранить контакты: " + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>The marketplace order dialog: running total, minimum checks and submission.</summary>
    private sealed class MarketplaceOrderForm
    {
        public List<MarketplaceOfferEntry> Entries;
        public TextBlock TotalText;
        public decimal? MinOrderTotal;
        public TextBlock MinTotalHint;
        public TextBlock ErrorText;
        public MarketplaceSupplierDto Supplier;
        public MainWindow Owner;
        public TextBox NoteBox;

        /// <summary>
        /// Sums quantity times unit price over every entry, including zero-quantity ones that add
        /// nothing. For example, 3 × 12.50 + 2 × 4 = 45.50.
        /// </summary>
        internal decimal OrderTotal()
        {
            return Entries.Sum(entry => entry.Quantity * entry.Offer.UnitPrice);
        }

        internal void RefreshTotal()
        {
            var total = OrderTotal();
            TotalText.Text = $"Итого: {total:0.##} TJS";
            // The hint appears only for a non-empty total below the supplier minimum. With a
            // minimum of 100, a total of 45.50 shows it, while a total of 0 hides it so an
            // untouched form is not flagged.
            if (MinOrderTotal is decimal minTotal && total > 0m && total < minTotal)
            {
                MinTotalHint.Text = $"Минимальная сумма заказа у этого поставщика — {minTotal:0.##} TJS. Добавьте позиции.";
                MinTotalHint.Visibility = Visibility.Visible;
                return;
            }
            MinTotalHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run in a fixed order: at least one positive quantity, each line's minimum order
        /// quantity, then the supplier's minimum total. Any failure sets Cancel and returns before
        /// the request is built.
        /// </summary>
        internal async void OnSubmitClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            var lines = Entries.Where(entry => entry.Quantity > 0m).ToList();
            if (lines.Count == 0)
            {
                ErrorText.Text = "Укажите количество хотя бы по одной позиции.";
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            var belowMoq = false;
            // Every offending line gets its hint before rejecting, so all problem lines are marked
            // at once. A null or zero Moq means the offer has no minimum.
            foreach (var entry in lines)
            {
                if (entry.Offer.Moq is decimal moq && moq > 0m && entry.Quantity < moq)
                {
                    entry.MoqHint.Text = $"Минимальный заказ — {moq:0.###}. Увеличьте количество.";
                    entry.MoqHint.Visibility = Visibility.Visible;
                    belowMoq = true;
                }
            }
            if (belowMoq)
            {
                ErrorText.Text = "По отмеченным позициям количество ниже минимального заказа.";
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Unlike RefreshTotal there is no positive-total condition here, because an empty
            // order was already rejected above.
            if (MinOrderTotal is decimal minTotal && OrderTotal() < minTotal)
            {
                MinTotalHint.Text = $"Минимальная сумма заказа у этого поставщика — {minTotal:0.##} TJS. Добавьте позиции.";
                MinTotalHint.Visibility = Visibility.Visible;
                ErrorText.Text = $"Сумма заказа ниже минимальной ({minTotal:0.##} TJS).";
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Only lines with a positive quantity are sent; the note is passed through
            // MarketplaceOrderRules.NormalizeNote.
            var orderLines = lines
                .Select(entry => new MarketplaceOrderLineRequest(entry.Offer.Id, entry.Quantity))
                .ToList();
            var request = new CreateMarketplaceOrderRequest(
                Supplier.Id,
                Owner.storeId,
                MarketplaceOrderRules.NormalizeNote(NoteBox.Text),
                orderLines);

            // The deferral keeps the dialog from closing until the submission finishes; on an
            // error Cancel keeps it open with the message shown.
            var deferral = args.GetDeferral();
            try
            {
                await Owner.syncClient.CreateMarketplaceOrderAsync(request, CancellationToken.None);
                Owner.ShowAction("Заказ отправлен поставщику");
            }
            catch (Ixroto.Application.ApiRuleException ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не удалось отправить заказ: " + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Shows the minimum order hint of one offer as its quantity changes.</summary>
    private sealed class MarketplaceOfferQuantityWatcher
    {
        public SupplierCatalogOfferDto Offer;
        public MarketplaceOfferEntry Entry;
        public TextBlock MoqHint;
        public MarketplaceOrderForm Form;

        /// <summary>
        /// The hint shows only for a positive quantity below the minimum. With Moq 5, quantity 3
        /// shows it, while 0 or 5 hides it. The running total is refreshed on every change.
        /// </summary>
        internal void OnQuantityChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (Offer.Moq is decimal moq && moq > 0m && Entry.Quantity > 0m && Entry.Quantity < moq)
            {
                MoqHint.Text = $"Минимальный заказ — {moq:0.###}. Увеличьте количество.";
                MoqHint.Visibility = Visibility.Visible;
            }
            else
            {
                MoqHint.Visibility = Visibility.Collapsed;
            }
            Form.RefreshTotal();
        }
    }

    /// <summary>The panel listing the store's marketplace orders.</summary>
    private sealed class MarketplaceOrdersView
    {
        public MainWindow Owner;
        public StackPanel Host;
    }

    /// <summary>Cancels one marketplace order and redraws the list.</summary>
    private sealed class MarketplaceOrderCancelAction
    {
        public Button CancelButton;
        public MarketplaceOrderDto Current;
        public MarketplaceOrdersView View;

        /// <summary>
        /// The button is disabled to block repeat clicks. The list is re-rendered whether the
        /// cancel succeeded or failed, and any failure is reported through ShowAction instead of
        /// propagating.
        /// </summary>
        internal async void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CancelButton.IsEnabled = false;
            try
            {
                await View.Owner.syncClient.CancelMarketplaceOrderAsync(Current.Id, CancellationToken.None);
                View.Owner.ShowAction("Заказ отменён");
            }
            catch (Ixroto.Application.ApiRuleException ex)
            {
                View.Owner.ShowAction(ex.Message);
            }
            catch (Exception ex)
            {
                View.Owner.ShowAction("Не удалось отменить заказ: " + ex.Message);
            }
            await View.Owner.RenderMarketplaceOrdersAsync(View.Host);
        }
    }

    /// <summary>Data the recommendations are built from.</summary>
    private sealed class RecommendationInputs
    {
        public DateOnly WindowFrom;
        public IReadOnlyList<Ixroto.Domain.Inventory.Product> Products;
        public DateOnly NearExpiryCutoff;
        public IReadOnlyList<UserAccount> Users;

        /// <summary>
        /// Converts the UTC completion time to local time before taking the date, and the
        /// comparison with WindowFrom is inclusive.
        /// </summary>
        internal bool IsInWindow(SaleTransaction t)
        {
            return DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime) >= WindowFrom;
        }

        internal string ProductName(Guid id)
        {
            // Falls back to "Товар" when the product is not in the loaded list.
            return Products.FirstOrDefault(p => p.Id == id)?.NameRu ?? "Товар";
        }

        internal bool IsNearExpiry(Ixroto.Domain.Inventory.InventoryLot l)
        {
            // A lot counts only while it still has stock and expires on or before the cutoff,
            // inclusive.
            return l.QuantityBase > 0m && l.ExpirationDate <= NearExpiryCutoff;
        }

        /// <summary>
        /// Quantity and unit cost are converted from decimal to double for the recommendation item.
        /// </summary>
        internal NearExpiryItem ToNearExpiryItem(Ixroto.Domain.Inventory.InventoryLot l)
        {
            return new NearExpiryItem(
                l.ProductId,
                ProductName(l.ProductId),
                l.BatchNumber,
                l.ExpirationDate,
                (double)l.QuantityBase,
                (double)l.UnitCost.Amount);
        }

        /// <summary>
        /// The group key is used as the user id, with "Кассир" when no account matches. The average
        /// is taken over the values aal returns for each sale in the group, as doubles.
        /// </summary>
        internal CashierBasket ToCashierBasket(IGrouping<Guid, SaleTransaction> g)
        {
            var name = Users.FirstOrDefault(u => u.Id == g.Key)?.DisplayName ?? "Кассир";
            var averageBasket = g.Average(t => (double)aal(t));
            return new CashierBasket(g.Key, name, g.Count(), averageBasket);
        }
    }

    /// <summary>Filters out one supplier.</summary>
    private sealed class SupplierExclusion
    {
        public Guid SupplierId;

        /// <summary>
        /// Used as a Where predicate that keeps every supplier except the one with SupplierId.
        /// </summary>
        internal bool Keeps(Ixroto.Domain.Inventory.Supplier s)
        {
            return s.Id != SupplierId;
        }
    }

    /// <summary>Subtracts not yet saved quantity changes from lots.</summary>
    private sealed class PendingLotAdjustment
    {
        public Dictionary<Guid, decimal> PendingDeltaByLot;

        /// <summary>
        /// Lots without a pending entry are returned as is. Otherwise a copy is made with the delta
        /// subtracted, so a lot of 10 with a pending delta of 3 yields 7 while the original record
        /// stays unchanged.
        /// </summary>
        internal Ixroto.Domain.Inventory.InventoryLot Apply(Ixroto.Domain.Inventory.InventoryLot lot)
        {
            if (!PendingDeltaByLot.TryGetValue(lot.Id, out var delta))
                return lot;
            return lot with { QuantityBase = lot.QuantityBase - delta };
        }
    }

    /// <summary>Matches a local sale to a phone sale.</summary>
    private sealed class PhoneSaleMatch
    {
        public PhoneSaleDto Sale;

        /// <summary>
        /// Matching is by sale Id alone.
        /// </summary>
        internal bool Matches(SaleTransaction x)
        {
            return x.Id == Sale.Id;
        }
    }

    private sealed partial class el
    {
        public SaleTransaction transaction;
    }
}
