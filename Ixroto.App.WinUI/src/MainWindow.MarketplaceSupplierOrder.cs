/*
 * Builds and runs a WinUI order dialog for one marketplace supplier, and a second dialog that
 * lists the user's supplier orders. The order flow checks the store contact, loads the supplier's
 * catalog, then builds one row per offer with a quantity box. Each row's change handler, a local
 * UpdateTotal function and the submit handler all read the same entries list, so the running total
 * and the checks always use the boxes' current values. On submit the quantities are checked again
 * and a consent dialog is shown before the order request is sent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Ixroto.Licensing;
using Microsoft.UI.Xaml.Input;
using Ixroto.Application;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Win32;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task OpenMarketplaceSupplierAsync(MarketplaceSupplierDto supplier)
    {
        // Passed to the consent dialog together with the marketplace order scope.
        const int consentScopeVersion = 1;
        const int maxLines = HttpFetchConstants.MaxTotalCommercialOfferLines;

        // Without a store contact the flow stops before any network call, and this method shows no
        // message of its own.
        if (!await EnsureStoreContactAsync())
            return;

        IReadOnlyList<SupplierCatalogOfferDto> catalog;
        try
        {
            // The load cannot be cancelled from here, so the dialog waits until this call finishes
            // or throws.
            catalog = await syncClient.ListMarketplaceSupplierOffersAsync(supplier.Id, CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось загрузить каталог поставщика: {ex.Message}");
            return;
        }

        // With no active offers the user gets a notice instead of an empty order dialog.
        if (catalog.Count == 0)
        {
            ShowAction("У этого поставщика пока нет активных позиций в каталоге.");
            return;
        }

        // The list holds one entry per catalog offer, in catalog order. It is read by UpdateTotal,
        // by the row handlers and by the submit checks.
        var entries = new List<MarketplaceOfferEntry>(catalog.Count);
        var totalText = new TextBlock { FontWeight = FontWeights.SemiBold, Text = "Итого: 0 TJS" };
        var errorText = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        // A null, zero or negative minimum becomes null, which turns off both the minimum-total
        // hint and the minimum-total check at submit.
        var minOrderTotal = supplier.MinOrderTotal is > 0 ? supplier.MinOrderTotal : null;
        var minTotalHint = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        void UpdateTotal()
        {
            // Negative box values count as zero. Example: offers at 12.5 and 3 TJS with quantities
            // 4 and 0 give 50. With a minimum of 60 the hint becomes visible.
            var subtotal = entries.Sum(e => e.UnitPrice * Math.Max(0, (decimal)e.QuantityBox.Value));
            totalText.Text = $"Итого: {subtotal.ToString("0.##", CultureInfo.InvariantCulture)} TJS";

            var meetsMinOrder = !minOrderTotal.HasValue || subtotal >= minOrderTotal.Value;
            minTotalHint.Visibility = meetsMinOrder ? Visibility.Collapsed : Visibility.Visible;
        }

        var rows = new StackPanel { Spacing = 8 };
        foreach (var offer in catalog)
        {
            // The box starts at the offer's minimum quantity when there is one. Submitting without
            // edits therefore orders that minimum of every such offer; offers without a minimum
            // start at zero.
            var quantityBox = new NumberBox
            {
                Value = offer.Moq is > 0 ? (double)offer.Moq.Value : 0,
                Minimum = 0,
                SmallChange = 1,
                Width = 130,
                VerticalAlignment = VerticalAlignment.Center,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
            };
            var moqHint = new TextBlock
            {
                Foreground = MarketplaceErrorBrush,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };
            // The row handler captures this entry, so each box checks its own offer's minimum.
            var entry = new MarketplaceOfferEntry { Offer = offer, QuantityBox = quantityBox, MoqHint = moqHint };
            entries.Add(entry);
            quantityBox.ValueChanged += (_, _) =>
            {
                // This handler toggles the per-row hint and puts an emptied box back to zero. The
                // submit checks re-read every box, so the hint is advisory and cannot block a submit.
                if (double.IsNaN(quantityBox.Value))
                {
                    // Setting Value raises ValueChanged again with zero, and that second pass
                    // updates the hint and the total. Returning here avoids converting NaN to
                    // decimal.
                    quantityBox.Value = 0;
                    return;
                }
                var quantity = (decimal)quantityBox.Value;
                // Example: with a minimum of 10 and a quantity of 6 the hint shows 10. A quantity
                // of 0 also shows the hint, because zero is below the minimum.
                var belowMoq = entry.Offer.Moq is > 0 && quantity < entry.Offer.Moq.Value;
                moqHint.Visibility = belowMoq ? Visibility.Visible : Visibility.Collapsed;
                if (belowMoq)
                    moqHint.Text = $"Минимальный заказ: {entry.Offer.Moq.Value.ToString("0.###", CultureInfo.InvariantCulture)}";
                UpdateTotal();
            };

            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(offer.Manufacturer) ? offer.Name : $"{offer.Name} · {offer.Manufacturer}",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            var priceLine = offer.Moq is > 0
                ? $"Мин. заказ: {offer.Moq.Value:0.###} · {offer.UnitPrice:0.##} TJS цена за ед."
                : $"{offer.UnitPrice:0.##} TJS цена за ед.";
            left.Children.Add(new TextBlock
            {
                Text = priceLine,
                Foreground = MarketplaceMutedBrush,
                TextWrapping = TextWrapping.Wrap
            });
            left.Children.Add(moqHint);

            // The star column gives the text the remaining width. The quantity box sits in the
            // auto-width second column, and left stays in column 0 by default.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(quantityBox, 1);
            row.Children.Add(left);
            row.Children.Add(quantityBox);
            rows.Children.Add(new Border
            {
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = row
            });
        }

        // Runs once after every row exists, so the starting quantities appear in the total before
        // the user edits anything.
        UpdateTotal();

        var noteBox = new TextBox
        {
            PlaceholderText = "Комментарий поставщику (необязательно)",
            MaxLength = 1000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 64
        };

        var panel = new StackPanel { Spacing = 10, Width = 540 };
        panel.Children.Add(new TextBlock
        {
            Text = "Укажите количество по нужным позициям. Цены фиксирует сервер на момент заказа.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MarketplaceMutedBrush
        });
        panel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(totalText);
        // The minimum-total label and hint are added only when a minimum exists. Otherwise
        // UpdateTotal still sets the hint, but it stays collapsed and out of the panel.
        if (minOrderTotal is { } minTotal)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Мин. сумма заказа: {minTotal:0.##} TJS",
                Foreground = MarketplaceMutedBrush
            });
            panel.Children.Add(minTotalHint);
        }
        panel.Children.Add(noteBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = $"Заказ — {supplier.Name}",
            Content = panel,
            PrimaryButtonText = "Отправить заказ",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the async checks and the send run, and the
            // finally block always releases it.
            var deferral = args.GetDeferral();
            try
            {
                errorText.Visibility = Visibility.Collapsed;

                // Boxes at zero, or NaN, are left out, so only rows with a positive quantity
                // become order lines.
                var picked = entries
                    .Where(e => e.QuantityBox.Value > 0)
                    .Select(e => new MarketplaceOrderLineRequest(e.Offer.Id, (decimal)e.QuantityBox.Value))
                    .ToArray();

                if (picked.Length == 0)
                {
                    errorText.Text = "Укажите количество хотя бы по одной позиции.";
                    errorText.Visibility = Visibility.Visible;
                    // Setting Cancel keeps the dialog open, so the user can fix the quantities and
                    // submit again.
                    args.Cancel = true;
                    return;
                }
                // Example: with a limit of 50, choosing 51 offers is rejected here before any
                // request is made.
                if (picked.Length > maxLines)
                {
                    errorText.Text = $"В одном заказе можно указать не более {maxLines} строк.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // Only the first offer in catalog order that is below its minimum is reported,
                // even if several are.
                var shortLine = entries.FirstOrDefault(e =>
                    e.QuantityBox.Value > 0 && e.Offer.Moq is > 0 &&
                    (decimal)e.QuantityBox.Value < e.Offer.Moq.Value);
                if (shortLine is not null)
                {
                    errorText.Text = $"Для «{shortLine.Offer.Name}» минимальное количество: {shortLine.Offer.Moq!.Value.ToString("0.###", CultureInfo.InvariantCulture)}.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                if (minOrderTotal is { } min)
                {
                    // The subtotal is worked out again from the boxes rather than taken from the
                    // displayed total.
                    var subtotal = entries.Where(e => e.QuantityBox.Value > 0).Sum(e => e.UnitPrice * (decimal)e.QuantityBox.Value);
                    if (subtotal < min)
                    {
                        errorText.Text = $"Для этого поставщика сумма заказа должна быть не менее {min.ToString("0.##", CultureInfo.InvariantCulture)} TJS.";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                }

                // The user sees which data is shared before anything is sent.
                var send = await ShowPharmacyTextConsentDialogAsync(
                    PharmacyDataSharingConsentScopes.MarketplaceOrder,
                    consentScopeVersion,
                    $"• Наименование и количество выбранных позиций.{Environment.NewLine}• Каталогные цены показываются для обзора; фиксированная цена заказа и сумма рассчитываются только на сервере IXROTO.{Environment.NewLine}• Поставщик получит заказ от вашей аптеки в IXROTO Operations.");
                // A null result means no consent was given. Cancel is not set, so the dialog
                // closes and no order is sent.
                if (send is null)
                    return;

                // Only the picked lines are sent, never the zero-quantity rows. The note is passed
                // through MarketplaceOrderRules.NormalizeNote first.
                var request = new CreateMarketplaceOrderRequest(supplier.Id, storeId, MarketplaceOrderRules.NormalizeNote(noteBox.Text), [.. picked]);
                var order = await syncClient.CreateMarketplaceOrderAsync(request, CancellationToken.None);
                // The confirmation shows the line count, total and currency from the returned
                // order, not the subtotal worked out on the client.
                ShowAction($"Заказ «{supplier.Name}» отправлен поставщику: {order.Lines.Count} поз. на {order.Total:0.##} {order.Currency}.");
            }
            catch (ApiRuleException ex)
            {
                // Send and consent errors appear inside the still-open dialog instead of closing
                // it.
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось отправить заказ: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The method finishes only when the dialog closes, whether by cancel, by a successful send
        // or by declined consent.
        await dialog.ShowAsync();
    }

    private async Task ShowMarketplaceOrdersDialogAsync()
    {
        var panel = new StackPanel { Spacing = 8, Width = 540 };
        var dialog = new ContentDialog
        {
            Title = "Мои заказы поставщикам IXROTO",
            Content = new ScrollViewer { Content = panel, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        // PopulateStockRequestItemsAsync fills the panel and reports whether to go on; when it
        // returns false the dialog is never shown.
        if (await PopulateStockRequestItemsAsync(panel))
            await dialog.ShowAsync();
    }
}
