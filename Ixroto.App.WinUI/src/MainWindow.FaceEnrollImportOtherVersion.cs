using Ixroto.Application.Importing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using QRCoder;
using Ixroto.Domain.Inventory;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Ixroto.Domain.Security;
using Ixroto.Application.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Runs the face-enrollment dialog for one employee. Enrollment and deletion both keep the
    /// dialog open, so one dialog can serve several employees in a row; closing it cancels any
    /// enrollment still running.
    /// </summary>
    private async Task EnrollFaceAsync()
    {
        if (faceCamera is null)
        {
            var noCamera = new ContentDialog
            {
                Title = "Нет камеры для распознавания",
                Content = new TextBlock { Text = "Сначала назначьте камеру для учёта сотрудников: выберите камеру в списке, нажмите «Изменить» и отметьте «Учёт сотрудников — распознавать лица на этой камере».\n\nСовет: лучше всего работает камера на уровне лица — у входа или за прилавком.", TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "Понятно",
                XamlRoot = Content.XamlRoot,
            };
            await noCamera.ShowAsync();
            return;
        }

        // Deleted users are hidden, and duplicate ids are collapsed to their first entry so each
        // employee shows once in the combo box. The list order must stay in step with the combo
        // box items, because the selection is read back by index.
        var employees = users.Where(u => !u.IsDeleted)
            .GroupBy(u => u.Id).Select(g => g.First()).OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The signed-in user is always selectable, even when missing from the user list, and is
        // placed first so the default selection of index 0 picks them.
        if (!employees.Any(u => u.Id == currentUser.Id)) employees.Insert(0, currentUser);
        // This is a local snapshot that UpdateEmployeeState reads. It is refreshed after every
        // enroll or delete so the "already enrolled" text and the delete button follow the change.
        var enrolledNow = enrolledFaceRecords;

        var employeeBox = new ComboBox { Header = "Сотрудник", ItemsSource = employees.Select(u => $"{u.DisplayName} ({RoleLabel(u.Role)})").ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var enrollmentState = new TextBlock { FontSize = 12, Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        var guidance = new TextBlock { Text = "Нажмите «Начать запись», встаньте перед камерой и смотрите в объектив.", TextWrapping = TextWrapping.Wrap };
        // The maximum of 10 matches the "0/10" starting text. Both are overwritten by the counts
        // reported during enrollment.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = FaceEnrollmentCapture.TargetSamples, Value = 0 };
        var progressText = new TextBlock { Text = $"0/{FaceEnrollmentCapture.TargetSamples}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
        var privacy = new TextBlock
        {
            Text = "Фото не сохраняются: IXROTO хранит только математический шаблон лица, восстановить по нему фотографию невозможно. Данные не покидают этот компьютер.",
            FontSize = 12, Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap,
        };
        var body = new StackPanel { Width = 400, Spacing = 10 };
        body.Children.Add(employeeBox);
        body.Children.Add(enrollmentState);
        body.Children.Add(guidance);
        body.Children.Add(progressBar);
        body.Children.Add(progressText);
        body.Children.Add(privacy);

        var dialog = new ContentDialog { Title = "Записать лицо", Content = body, PrimaryButtonText = "Начать запись", SecondaryButtonText = "Удалить данные лица", CloseButtonText = "Закрыть", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        UpdateEmployeeState();
        employeeBox.SelectionChanged += (_, _) => UpdateEmployeeState();

        // An empty SecondaryButtonText hides the delete button in ContentDialog, so deletion is
        // offered only for an employee who already has a face record.
        void UpdateEmployeeState()
        {
            var enrolled = enrolledNow.Any(r => r.UserId == employees[employeeBox.SelectedIndex].Id);
            enrollmentState.Text = enrolled ? "Для этого сотрудника уже есть запись лица." : "Для этого сотрудника запись лица ещё не создана.";
            dialog.SecondaryButtonText = enrolled ? "Удалить данные лица" : "";
        }

        var cts = new CancellationTokenSource();
        dialog.PrimaryButtonClick += async (s, a) =>
        {
            // Without an active camera session there is nothing to sample. Setting Cancel keeps
            // the dialog open so the message can be read.
            if (telemetry.ActiveSessionId is null) { guidance.Text = "Нет активной камерной сессии."; a.Cancel = true; return; }
            // Cancel is set before the first await. ContentDialog reads the flag when the handler
            // returns synchronously, and without it the dialog would close while enrollment runs.
            a.Cancel = true;
            dialog.IsPrimaryButtonEnabled = false;
            // The delete button is hidden for the whole enrollment so a record cannot be removed
            // while it is being written. The finally block restores it through
            // UpdateEmployeeState.
            dialog.SecondaryButtonText = "";
            employeeBox.IsEnabled = false;
            try
            {
                // The selection is read once, before awaiting, so a later change to the combo box
                // cannot redirect this enrollment. The box is also disabled above.
                var user = employees[employeeBox.SelectedIndex];
                // Progress<T> posts callbacks to the context that created it, here the UI thread,
                // so the controls can be set directly.
                var progress = new Progress<FaceEnrollmentProgress>(value =>
                {
                    guidance.Text = value.Message;
                    progressBar.Value = value.AcceptedCount;
                    progressText.Text = $"{value.AcceptedCount}/{value.RequiredCount}";
                });
                var record = await faceEnrollmentService.EnrollAsync(user.Id, telemetry.ActiveSessionId.Value, Actor(), progress, cts.Token);
                enrolledNow = enrolledFaceRecords;
                guidance.Text = $"{user.DisplayName}: запись лица готова ({record.AcceptedCount} кадров, образец {record.TemplateVersion}).";
            }
            catch (FaceEnrollmentInconsistentDataException error)
            {
                guidance.Text = error.Message;
                progressBar.Value = FaceAuthenticationService.RequiredEnrollmentSampleCount;
                progressText.Text = $"{FaceAuthenticationService.RequiredEnrollmentSampleCount}/{FaceAuthenticationService.RequiredEnrollmentSampleCount}";
            }
            catch (Exception error) when (error.GetType().FullName == "Ixroto.Application.Security.FaceEnrollmentReadinessException")
            {
                guidance.Text = error.Message;
                progressBar.Value = 0;
                progressText.Text = $"0/{FaceAuthenticationService.RequiredEnrollmentSampleCount}";
            }
            catch (Exception error)
            {
                guidance.Text = "Не удалось записать лицо: " + error.Message;
                progressBar.Value = 0;
                progressText.Text = $"0/{FaceAuthenticationService.RequiredEnrollmentSampleCount}";
            }
            finally
            {
                dialog.IsPrimaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
                UpdateEmployeeState();
            }
        };
        dialog.SecondaryButtonClick += async (s, a) =>
        {
            // Keeps the dialog open after deletion, the same way the primary handler does.
            a.Cancel = true;
            dialog.IsSecondaryButtonEnabled = false;
            employeeBox.IsEnabled = false;
            try
            {
                var user = employees[employeeBox.SelectedIndex];
                await faceEnrollmentService.DeleteAsync(user.Id, Actor());
                enrolledNow = enrolledFaceRecords;
                guidance.Text = $"{user.DisplayName}: запись лица удалена.";
            }
            catch (Exception error)
            {
                guidance.Text = "Не удалось удалить запись лица: " + error.Message;
            }
            finally
            {
                dialog.IsSecondaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
                UpdateEmployeeState();
            }
        };
        // Cancelling on close stops an enrollment still in progress when the dialog is dismissed.
        // The source is disposed here only, after cancellation.
        dialog.Closed += (_, _) => { cts.Cancel(); cts.Dispose(); };
        await dialog.ShowAsync();
    }
#endif

    // Another copy stands in MainWindow.ImportMappingReview.cs (ConfirmColumnMappingIfNeededAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Guided column choice for when IXROTO cannot identify the spreadsheet layout confidently.</summary>
    private async Task<DetectedColumnMap?> AskForColumnMapAsync(InventoryImportParseResult parseResult)
    {
        var choices = parseResult.DetectedMap.Choices;
        if (choices.Count == 0) return parseResult.DetectedMap;
        var labels = new Dictionary<ImportColumnRole, string>
        {
            [ImportColumnRole.Name] = "Название товара", [ImportColumnRole.Quantity] = "Количество", [ImportColumnRole.ExpiryDate] = "Срок годности",
            [ImportColumnRole.SalePrice] = "Цена продажи POS", [ImportColumnRole.CostPrice] = "Закупочная / оригинальная цена",
            [ImportColumnRole.Unit] = "Единица / измерение", [ImportColumnRole.Supplier] = "Поставщик", [ImportColumnRole.Barcode] = "Штрихкод",
            [ImportColumnRole.Batch] = "Партия / серия", [ImportColumnRole.Manufacturer] = "Производитель", [ImportColumnRole.Category] = "Категория",
        };
        var roles = new[] { ImportColumnRole.Name, ImportColumnRole.Quantity, ImportColumnRole.ExpiryDate, ImportColumnRole.SalePrice, ImportColumnRole.CostPrice, ImportColumnRole.Unit, ImportColumnRole.Supplier, ImportColumnRole.Barcode, ImportColumnRole.Batch, ImportColumnRole.Manufacturer, ImportColumnRole.Category };
        // The option with a null index, "Не импортировать", is always first. It is the fallback
        // when the detected column matches no choice.
        var options = new List<ImportColumnOption> { new(null, "Не импортировать") };
        // Labels use 1-based column numbers for the user, while ColumnIndex keeps the 0-based
        // index. For example, index 2 is shown as "3. …".
        options.AddRange(choices.Select(choice => new ImportColumnOption(choice.Index, $"{choice.Index + 1}. {choice.Header} — {choice.Preview}")));
        var boxes = new Dictionary<ImportColumnRole, ComboBox>();
        var panel = new StackPanel { Width = 780, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "IXROTO не уверен в колонках. Проверьте соответствие: обязательны название, количество и срок годности. Остальные поля можно оставить «Не импортировать».", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)) });
        foreach (var role in roles)
        {
            var box = new ComboBox { Header = labels[role], ItemsSource = options, DisplayMemberPath = "Label", Width = 740 };
            box.SelectedItem = options.FirstOrDefault(option => option.ColumnIndex == parseResult.DetectedMap.Column(role)) ?? options[0];
            boxes[role] = box;
            panel.Children.Add(box);
        }
        // FirstDataRow is 0-based, while the box shows an Excel row number. A stored 4 is shown as
        // 5, and the value is never below 1.
        var rowStart = new TextBox { Header = "Первая строка с товарами (номер строки Excel)", Text = Math.Max(1, parseResult.DetectedMap.FirstDataRow + 1).ToString(CultureInfo.InvariantCulture), Width = 220 };
        panel.Children.Add(rowStart);
        var dialog = new ContentDialog { Title = "Настройка колонок импорта", Content = new ScrollViewer { Content = panel, MaxHeight = 680 }, PrimaryButtonText = "Продолжить проверку", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Every role except Unknown starts as null, so roles without a combo box are still present
        // in the map, as not imported.
        var map = Enum.GetValues<ImportColumnRole>().Where(role => role != ImportColumnRole.Unknown).ToDictionary(role => role, role => (int?)null);
        foreach (var (role, box) in boxes) map[role] = (box.SelectedItem as ImportColumnOption)?.ColumnIndex;
        // The reverse of the display conversion: row 5 becomes index 4, and 0 or negative input
        // clamps to 0. Text that does not parse keeps the detected value.
        var firstDataRow = int.TryParse(rowStart.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber)
            ? Math.Max(0, rowNumber - 1)
            : parseResult.DetectedMap.FirstDataRow;
        // The user's choice replaces the detection, so it is marked as no longer needing mapping
        // and given full confidence.
        return parseResult.DetectedMap with { Columns = map, FirstDataRow = firstDataRow, RequiresMapping = false, Confidence = 1m };
    }
#endif

    // Another copy stands in MainWindow.ImportMappingReview.cs (ConfirmStructuredImportReviewAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Required confirmation before anything is persisted: documents, quantities, and why each line is doubtful.</summary>
    private async Task<ImportReviewOutcome> ReviewImportAsync(IReadOnlyList<Ixroto.Application.Importing.ImportReviewRow> parsedRows, Ixroto.Domain.Inventory.Supplier? selectedSupplier, IReadOnlyList<ImportWarning> warnings, bool requireIncomingSupply)
    {
        // Invoices are grouped by number, calendar date and supplier. The same number on two dates
        // or from two suppliers is listed twice. Rows without a document number are left out.
        var invoices = parsedRows.Where(row => !string.IsNullOrWhiteSpace(row.Row.DocumentNumber))
            .GroupBy(row => new { row.Row.DocumentNumber, DocumentDate = row.Row.DocumentDate?.Date, row.Row.Supplier })
            .OrderBy(group => group.Key.DocumentNumber, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => $"№ {group.Key.DocumentNumber}{(group.Key.DocumentDate.HasValue ? $" от {group.Key.DocumentDate.Value:dd.MM.yyyy}" : "")} — {group.Key.Supplier ?? selectedSupplier?.Name ?? "без поставщика"}, {group.Count()} поз., {group.Sum(row => row.Row.Quantity):0.###} ед.")
            .ToList();
        // Only the first 14 doubtful rows, by row number, are listed, which keeps the dialog size
        // bounded.
        var problems = parsedRows.Where(row => row.Row.IsDoubtful).OrderBy(row => row.Row.RowNumber).Take(14).ToList();
        var messageText = new StringBuilder();
        messageText.AppendLine($"Будет создано строк: {parsedRows.Count}. Позиции и остатки станут доступны после финального подтверждения.\n");
        messageText.AppendLine("Документы:");
        // At most 12 documents and 10 format warnings are shown. The count of rows above still
        // covers every row.
        foreach (var invoice in invoices.Take(12)) messageText.AppendLine("• " + invoice);
        if (invoices.Count == 0) messageText.AppendLine("• Накладные не указаны в файле. IXROTO создаст безопасные служебные строки или попросит выбрать поставщика.");
        if (problems.Count > 0)
        {
            messageText.AppendLine("\nНужно проверить:");
            foreach (var problem in problems) messageText.AppendLine($"• строка {problem.Row.RowNumber}: {string.Join("; ", problem.Row.Warnings)}");
        }
        if (warnings.Count > 0) messageText.AppendLine("\nКорректировки формата:");
        foreach (var warning in warnings.Take(10)) messageText.AppendLine($"• {warning.Message}");

        var check = new CheckBox { Content = "Я проверил(а) файл и соответствие колонок; остальное не меняется автоматически.", IsEnabled = false };
        var body = new StackPanel { Width = 720, Spacing = 12 };
        body.Children.Add(new TextBlock { Text = messageText.ToString(), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(check);
        // The button text reads as creating an invoice when incoming supply is required and the
        // supplier has no default receiving mode, or there is no supplier.
        var dialog = new ContentDialog { Title = "Проверить товары из файла", Content = new ScrollViewer { Content = body, MaxHeight = 540 }, PrimaryButtonText = requireIncomingSupply && (selectedSupplier?.DefaultReceivingMode is null or SupplierReceivingMode.None) ? "Создать накладную и оприходовать" : "Применить и создать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false, XamlRoot = Content.XamlRoot };
        // The scroll handler is attached only while the dialog is shown and is detached right
        // after it closes.
        if (scanScroll is not null) scanScroll.ViewChanged += OnScanViewChanged;
        check.IsChecked = false;
        check.IsEnabled = true;
        dialog.IsPrimaryButtonEnabled = true;
        var result = await dialog.ShowAsync();
        if (scanScroll is not null) scanScroll.ViewChanged -= OnScanViewChanged;
        if (result != ContentDialogResult.Primary) throw new OperationCanceledException();
        return new ImportReviewOutcome(UnclassifiedReceiving: false);
    }
#endif

    // Another copy stands in MainWindow.ImportMappingReview.cs (ConfirmColumnMappingIfNeededAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Asks the user only when the parser flagged the map as needing mapping. Otherwise the
    /// detected map is used as is.
    /// </summary>
    private async Task<DetectedColumnMap?> ConfirmColumnMapAsync(InventoryImportParseResult parseResult)
    {
        if (!parseResult.DetectedMap.RequiresMapping) return parseResult.DetectedMap;
        return await AskForColumnMapAsync(parseResult);
    }
#endif
}
