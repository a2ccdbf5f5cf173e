using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async Task<StorageFile?> PickSaveFileAsync(string typeName, string extension)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"ixroto-report-{DateTimeOffset.Now:yyyyMMdd-HHmm}",
        };
        picker.FileTypeChoices.Add(typeName, new List<string> { extension });
        // WinUI 3 desktop pickers need the owner window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // This yields null when the user cancels.
        return await picker.PickSaveFileAsync();
    }

    // Another version of reading an import file (through a spreadsheet reader this program lacks); the
    // built import reads files with the importing service (ImportInventoryFromFile, MainWindow.FileImportGrayFrames.cs).
#if IXROTO_OTHER_VERSION
    private async Task<FlexibleImportParseResult> ParseFlexibleImportFileAsync(StorageFile file)
    {
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (ext == ".xlsx")
        {
            await using var stream = await file.OpenStreamForReadAsync();
            return ParseFlexibleExcel(stream, file.Name);
        }

        if (ext == ".csv")
        {
            var text = await FileIO.ReadTextAsync(file);
            return ParseFlexibleGridRows(ReadCsvGrid(text), file.Name);
        }

        // Only these two extensions are accepted. The comparison is lowercase, so ".XLSX" also
        // passes.
        throw new InvalidOperationException("Поддерживаются файлы .xlsx и .csv.");
    }
#endif

    // Another copy stands in MainWindow.PhoneSaleApply.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task<PhoneSaleAck> ApplyPhoneSaleAsync(PhoneSaleDto sale)
    {
        // Snapshot of the lots. The outer catch restores it, so FIFO deductions made for earlier
        // lines don't stay in memory when a later step fails.
        var lotsBefore = lots.ToList();
        try
        {
            // A resent phone sale with a known Id is acknowledged as Duplicate and is not recorded
            // twice.
            if (completedSales.Any(t => t.Id == sale.Id))
            {
                return PhoneSaleAck.Duplicate;
            }

            var now = DateTimeOffset.UtcNow;
            var completedAt = sale.CompletedAtUtc == default ? now : sale.CompletedAtUtc;
            var isRefund = string.Equals(sale.PaymentMethod, "Refund", StringComparison.OrdinalIgnoreCase);
            var lines = new List<SaleLine>();
            var movements = new List<InventoryMovement>();
            var warnings = new List<string>();
            List<SaleTransaction>? history = null;

            foreach (var dto in sale.Lines ?? Array.Empty<PhoneSaleLineDto>())
            {
                var name = string.IsNullOrWhiteSpace(dto.ProductName) ? "Товар с телефона" : dto.ProductName.Trim();
                if (dto.Quantity <= 0)
                {
                    warnings.Add($"«{name}»: некорректное количество, позиция пропущена");
                    continue;
                }

                var product = products.FirstOrDefault(p => p.Id == dto.ProductId);
                if (product is null && !string.IsNullOrWhiteSpace(dto.ProductName))
                {
                    product = products.FirstOrDefault(p => string.Equals(p.NameRu, dto.ProductName.Trim(), StringComparison.Ordinal))
                        ?? products.FirstOrDefault(p => string.Equals(p.NameRu, dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                var unit = product is null ? UnitKind.Piece : ResolvePhoneSaleUnit(product, dto);
                // A positive QuantityBase from the phone wins. Otherwise it is quantity times the
                // unit factor, e.g. 3 units with factor 12 gives 36. An unmatched product uses
                // factor 1.
                var quantityBase = dto.QuantityBase > 0
                    ? dto.QuantityBase
                    : dto.Quantity * (product is null ? 1m : UnitFactorToBase(product, unit));
                var isReturn = isRefund || string.Equals(dto.Kind, "Return", StringComparison.OrdinalIgnoreCase);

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
                    // The history loads lazily, at most once per sale, and only if a return line
                    // appears.
                    history ??= (await salesJournal.LoadSalesAsync(storeId, CancellationToken.None)).ToList();
                    var source = FindRefundableSourceLine(history, line.ProductId, dto.Quantity);
                    if (source is null)
                    {
                        // A return without a matching source sale is dropped from the receipt, not
                        // just warned about.
                        warnings.Add($"возврат «{line.ProductNameRu}» пропущен: исходная продажа не найдена");
                        continue;
                    }

                    line = line with { SourceSaleLineId = source.Id };
                    if (product is not null)
                    {
                        try
                        {
                            movements.AddRange(ApplyReturn(product, line));
                        }
                        catch (Exception error)
                        {
                            // A stock failure on a return keeps the line, so the refund is still
                            // recorded.
                            warnings.Add($"«{line.ProductNameRu}»: возврат записан, но остатки не изменены ({error.Message})");
                        }
                    }

                    lines.Add(line);
                    continue;
                }

                // A sale of an unknown product is still recorded, but no stock is written off.
                if (product is null)
                {
                    warnings.Add($"«{name}»: товар не найден в справочнике, остатки не изменены");
                    lines.Add(line);
                    continue;
                }

                try
                {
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
                    // The lots are replaced after each deduction, so the next line deducts from
                    // stock that is already reduced.
                    lots = deduction.UpdatedLots.ToList();
                    movements.AddRange(deduction.Movements);
                }
                catch (Exception error)
                {
                    warnings.Add($"«{product.NameRu}»: остатки не списаны ({error.Message})");
                }

                lines.Add(line);
            }

            // An empty receipt throws, and the outer catch turns that into Failed. Warnings become
            // the message so the reason for each skipped line shows.
            if (lines.Count == 0)
            {
                throw new IxrotoDomainException(warnings.Count > 0 ? string.Join("; ", warnings) : "в чеке нет ни одной позиции");
            }

            var total = lines.Aggregate(Money.Zero("TJS"), (sum, l) => sum + l.Total);
            // The discount is rounded to 2 places and capped at the total, e.g. 150.456 on a 120
            // total gives 120. None is applied when the total is not positive.
            Discount? discount = sale.Discount > 0 && total.Amount > 0
                ? new Discount(Math.Min(decimal.Round(sale.Discount, 2), total.Amount), "Скидка с телефона", currentUser.Id)
                : null;

            var transaction = saleService.Checkout(
                storeId,
                currentUser.Id,
                sessionId,
                lines,
                discount,
                Money.Somoni(decimal.Round(sale.Paid, 2)),
                completedAt,
                true) with { Id = sale.Id };
            // This runs after the Id override so that every movement points at the persisted
            // transaction.
            movements = movements.Select(m => m with { ReferenceId = transaction.Id }).ToList();

            AuditEvent audit = AddAudit(
                AuditAction.Created,
                "SaleTransaction",
                transaction.Id,
                new { Total = transaction.Total.Amount, Lines = transaction.Lines.Count, Source = "phone", sale.PaymentMethod });
            await salesJournal.RecordSaleAsync(transaction, movements, [audit], CancellationToken.None);
            // The sale is added to the in-memory list only after the journal has recorded it.
            completedSales.Add(transaction);

            // The debt is written after the sale is persisted. A failure here only warns, and the
            // sale still reports Persisted.
            if (sale.PaymentMethod is not null && sale.PaymentMethod.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await RecordPhoneDebtAsync(sale, transaction);
                }
                catch (Exception error)
                {
                    warnings.Add($"долг НЕ записан ({error.Message}) — оформите его вручную");
                }
            }

            var returnedLines = transaction.Lines.Where(l => l.Kind == SaleLineKind.Return).ToList();
            if (returnedLines.Count > 0)
            {
                // After a return the list is reloaded from the journal rather than patched in
                // memory.
                var freshSales = await salesJournal.LoadSalesAsync(storeId, CancellationToken.None);
                completedSales.Clear();
                completedSales.AddRange(freshSales);
                await EnsureReturnedStockOnSalesFloorAsync(returnedLines);
            }

            RefreshAll(ScanBox?.Text);
            PlaySuccessAnimation(isRefund ? "Возврат с телефона" : "Продажа с телефона");
            var warningText = warnings.Count > 0 ? $" Внимание: {string.Join("; ", warnings)}." : string.Empty;
            ShowAction($"Продажа с телефона: {transaction.Lines.Count} поз. · {transaction.Total.Amount:0.##} TJS.{warningText}");
            return PhoneSaleAck.Persisted;
        }
        catch (Exception error)
        {
            lots = lotsBefore;
            ShowAction($"Продажа с телефона не сохранена: {error.Message}");
            return PhoneSaleAck.Failed;
        }
    }
#endif

    /// <summary>
    /// This is an async void handler, so every exception is caught here and shown instead of
    /// escaping.
    /// </summary>
    private async void DeleteCameraButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null)
            {
                ShowAction("Выберите камеру для удаления.");
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Удалить камеру?",
                Content = camera.Name,
                PrimaryButtonText = "Удалить",
                CloseButtonText = "Отмена",
                XamlRoot = Content.XamlRoot,
            };
            // Any result other than the primary button, including dismissal, cancels the deletion.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // The pollers are stopped before the camera is removed from the store.
            StopCameraPollers();
            cameras = CameraStore.Remove(camera.Id);
            RefreshCameraList();
            PublishRelayCameras();
            PublishAnalyticsCamera();
            PublishFaceTrackingCamera();
            UpdateVisitorsTodayLine();
            UpdateFaceAttendanceUi();
            ShowAction("Камера удалена.");
        }
        catch (Exception error)
        {
            ShowAction($"Не удалось удалить камеру: {error.Message}");
        }
    }
}
