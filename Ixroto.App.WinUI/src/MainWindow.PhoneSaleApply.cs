/*
 * Applies a receipt sent from a phone to the window's in-memory state and local store, and removes
 * a selected camera after confirmation. For a sale, each line is resolved to a product, turned
 * into a sale or return line, and checked against stock. Sales draw down the shared lots field
 * through FIFO deduction, and returns are linked to an earlier sold line. Problems with a single
 * line become warnings, and the receipt is still checked out under the phone's Id, audited,
 * persisted and added to completedSales. Any exception restores the lots snapshot and reports
 * Failed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Проводит чек, присланный с телефона: списывает остатки, оформляет возвраты,
    /// сохраняет продажу в журнал и, если оплата в долг, записывает долг.
    /// </summary>
    private async Task<PhoneSaleAck> ApplyPhoneSaleAsync(PhoneSaleDto sale)
    {
        // Deductions below replace the lots field line by line, so this copy is what the outer
        // catch restores if checkout or saving throws after some stock was already drawn down.
        var lotsBefore = lots.ToList();
        try
        {
            // Resending an already applied receipt is detected by Id only against the in-memory
            // list, and it returns Duplicate without touching stock.
            if (completedSales.Any(existing => existing.Id == sale.Id))
            {
                return PhoneSaleAck.Duplicate;
            }

            var now = DateTimeOffset.UtcNow;
            // A default timestamp from the phone falls back to the current UTC time.
            var completedAt = sale.CompletedAtUtc == default ? now : sale.CompletedAtUtc;
            // A Refund payment method makes every line a return, whatever each line's own Kind
            // says.
            var isRefund = string.Equals(sale.PaymentMethod, "Refund", StringComparison.OrdinalIgnoreCase);
            var lines = new List<SaleLine>();
            var movements = new List<InventoryMovement>();
            var warnings = new List<string>();
            // Stays null until the first return line, so the stored sales are read at most once
            // per receipt.
            List<SaleTransaction>? history = null;

            foreach (var dto in sale.Lines ?? Array.Empty<PhoneSaleLineDto>())
            {
                var name = string.IsNullOrWhiteSpace(dto.ProductName) ? "Товар с телефона" : dto.ProductName.Trim();
                // A zero or negative quantity drops the line with a warning rather than failing
                // the whole receipt.
                if (dto.Quantity <= 0m)
                {
                    warnings.Add($"«{name}»: некорректное количество, позиция пропущена");
                    continue;
                }

                // Lookup order is by Id, then by exact trimmed name ignoring case, then the first
                // product whose name contains the phone's name.
                var product = products.FirstOrDefault(p => p.Id == dto.ProductId);
                if (product is null)
                {
                    product = string.IsNullOrWhiteSpace(dto.ProductName)
                        ? null
                        : products.FirstOrDefault(p => string.Equals(p.NameRu?.Trim(), dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase))
                          ?? products.FirstOrDefault(p => p.NameRu is not null && p.NameRu.Contains(dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                var unit = product is null ? UnitKind.Piece : ResolvePhoneSaleUnit(product, dto);
                // A positive QuantityBase from the phone wins. Otherwise, 2 units with a unit
                // factor of 12 give 24, and an unknown product uses factor 1.
                var quantityBase = dto.QuantityBase > 0m
                    ? dto.QuantityBase
                    : dto.Quantity * (product is null ? 1m : UnitFactorToBase(product, unit));
                var isReturn = isRefund || string.Equals(dto.Kind, "Return", StringComparison.OrdinalIgnoreCase);

                // Keeps the catalogue Id and name when a product was found, and the phone's values
                // otherwise.
                var line = new SaleLine(
                    Guid.NewGuid(),
                    product?.Id ?? dto.ProductId,
                    product?.NameRu ?? name,
                    unit,
                    dto.Quantity,
                    quantityBase,
                    Money.Somoni(dto.UnitPrice),
                    isReturn ? SaleLineKind.Return : SaleLineKind.Sale);

                if (isReturn)
                {
                    history ??= (await localStore.ListSalesAsync(storeId, CancellationToken.None)).ToList();
                    // With no refundable source line the return is skipped entirely and neither
                    // billed nor restocked.
                    var sourceLine = FindRefundableSourceLine(history, line.ProductId, dto.Quantity);
                    if (sourceLine is null)
                    {
                        warnings.Add($"возврат «{line.ProductNameRu}» пропущен: исходная продажа не найдена");
                        continue;
                    }

                    // The record copy links the return to the sold line it refunds.
                    line = line with { SourceSaleLineId = sourceLine.Id };
                    if (product is not null)
                    {
                        try
                        {
                            // A stock failure here still keeps the return line on the receipt, as
                            // the warning text says.
                            movements.AddRange(ApplyReturn(product, line));
                        }
                        catch (Exception ex)
                        {
                            warnings.Add($"«{line.ProductNameRu}»: возврат записан, но остатки не изменены ({ex.Message})");
                        }
                    }

                    lines.Add(line);
                    continue;
                }

                // An unknown product is still billed at the phone's price but changes no stock.
                if (product is null)
                {
                    warnings.Add($"«{name}»: товар не найден в справочнике, остатки не изменены");
                    lines.Add(line);
                }
                else
                {
                    try
                    {
                        // Deducts from the current lots, which already reflect earlier lines of
                        // this receipt.
                        var deduction = inventoryService.DeductFifo(
                            product,
                            lots,
                            unit,
                            dto.Quantity,
                            InventoryMovementReason.Sale,
                            null,
                            currentUser.Id,
                            now,
                            true);
                        // Reassigning lots lets the next line of the same product see the reduced
                        // stock.
                        lots = deduction.UpdatedLots.ToList();
                        movements.AddRange(deduction.Movements);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"«{product.NameRu}»: остатки не списаны ({ex.Message})");
                    }

                    lines.Add(line);
                }
            }

            // This throw lands in the outer catch, which restores lots and returns Failed with the
            // joined warnings as the reason.
            if (lines.Count == 0)
            {
                throw new IxrotoDomainException(warnings.Count > 0 ? string.Join("; ", warnings) : "в чеке нет ни одной позиции");
            }

            var subtotal = lines.Aggregate(Money.Zero("TJS"), (total, saleLine) => total + saleLine.LineTotal);
            // Rounded to 2 places and capped at the subtotal: with a subtotal of 40, a discount of
            // 50.456 becomes 50.46 and then 40. It is null when either value is not positive.
            var discount = sale.Discount > 0m && subtotal.Amount > 0m
                ? new Discount(Math.Min(decimal.Round(sale.Discount, 2), subtotal.Amount), "Скидка с телефона")
                : null;

            // Replacing the Id with the phone's lets the duplicate check above recognise a resend.
            var transaction = saleService.Checkout(
                storeId,
                currentUser.Id,
                sessionId,
                lines,
                discount,
                Money.Somoni(decimal.Round(sale.Paid, 2)),
                completedAt,
                true) with { Id = sale.Id };

            var audit = AddAudit(
                AuditAction.Created,
                "SaleTransaction",
                transaction.Id,
                new { Total = transaction.Total.Amount, Lines = transaction.Lines.Count, Channel = "phone", sale.PaymentMethod });

            // Saved before it is added to completedSales, so a failing save leaves the in-memory
            // list unchanged and triggers the lots rollback.
            await localStore.RecordSaleAsync(transaction, movements, [audit], CancellationToken.None);
            completedSales.Add(transaction);

            // The sale is already stored by now, so a debt failure only adds a warning and the ack
            // stays Persisted.
            if (sale.PaymentMethod is not null && sale.PaymentMethod.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await RecordPhoneDebtAsync(sale, transaction);
                }
                catch (Exception ex)
                {
                    warnings.Add($"долг НЕ записан ({ex.Message}) — оформите его вручную");
                }
            }

            var returnedLines = transaction.Lines.Where(saleLine => saleLine.Kind == SaleLineKind.Return).ToList();
            if (returnedLines.Count > 0)
            {
                // When returns are present, the in-memory list is replaced with the sales read
                // back from the store.
                var reloaded = await localStore.ListSalesAsync(storeId, CancellationToken.None);
                completedSales.Clear();
                completedSales.AddRange(reloaded);
                await EnsureReturnedStockOnSalesFloorAsync(returnedLines);
            }

            RefreshAll(ScanBox?.Text);
            PlaySuccessAnimation(isRefund ? "Возврат с телефона" : "Продажа с телефона");
            // Warnings from skipped or partly applied lines are shown with the success message.
            var notes = warnings.Count > 0 ? $" Внимание: {string.Join("; ", warnings)}." : string.Empty;
            ShowAction($"Продажа с телефона: {transaction.Lines.Count} поз. · {transaction.Total.Amount:0.##} TJS.{notes}");
            return PhoneSaleAck.Persisted;
        }
        catch (Exception ex)
        {
            // Only the lots snapshot is restored here.
            lots = lotsBefore;
            ShowAction($"Продажа с телефона не сохранена: {ex.Message}");
            return PhoneSaleAck.Failed;
        }
    }

    /// <summary>Удаляет выбранную камеру после подтверждения и обновляет все зависящие от камер службы.</summary>
    private async void RemoveSelectedCamera()
    {
        // The catch matters because this is async void: an exception escaping it would not reach
        // any caller.
        try
        {
            var camera = SelectedCamera();
            if (camera is null)
            {
                ShowAction("Выберите камеру для удаления.");
                return;
            }

            // In WinUI 3 a ContentDialog needs a XamlRoot to be shown, taken here from the window
            // content.
            var dialog = new ContentDialog
            {
                Title = "Удалить камеру?",
                Content = camera.Name,
                PrimaryButtonText = "Удалить",
                CloseButtonText = "Отмена",
                XamlRoot = Content.XamlRoot
            };

            // Any result other than the primary button, including closing the dialog, leaves the
            // camera in place.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            StopCameraPollers();
            // The store returns the new camera list, which replaces the field before the list and
            // dependent services are refreshed.
            cameras = CameraStore.Remove(camera.Id);
            RefreshCameraList();
            PublishRelayCameras();
            PublishAnalyticsCamera();
            PublishFaceTrackingCamera();
            UpdateVisitorsTodayLine();
            UpdateFaceAttendanceUi();
            ShowAction("Камера удалена.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось удалить камеру: {ex.Message}");
        }
    }
}
