using Ixroto.Application.Importing;
using System.Collections.ObjectModel;
using Ixroto.Application.ProductPresentation;
using Ixroto.Domain.Security;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the enter-stock dialog. Nothing is written unless the primary button closes it; the
    /// rows are then committed and their photos attached.
    /// </summary>
    private async Task EnterStockAsync()
    {
        var form = new EnterStockForm(this);
        // The form always starts with one blank row, so SelectedIndex = 0 on the list below has a
        // row to select.
        form.Rows = new ObservableCollection<ImportReviewRow>();
        // Photo paths are keyed by the row object itself, so a row keeps its photo while its
        // position in the list changes.
        form.RowPhotos = new Dictionary<ImportReviewRow, string>();
        form.Rows.Add(form.NewRow());
        form.SummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.List = new ListView
        {
            ItemsSource = form.Rows,
            DisplayMemberPath = "DisplayText",
            SelectedIndex = 0,
            Height = 260,
            Width = 900
        };
        form.NameBox = new TextBox { Header = "Название" };
        form.BarcodeBox = new TextBox { Header = "Штрихкод" };
        form.CategoryBox = new ComboBox
        {
            Header = "Категория",
            IsEditable = true,
            ItemsSource = ProductPresentationService.Categories,
            Width = 240
        };
        form.MeasurementBox = new TextBox { Header = "Единица" };
        form.AmountBox = new TextBox { Header = "Количество" };
        form.ExpirationBox = new TextBox { Header = "Срок годности (дд.мм.гггг)" };
        form.SalePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        form.PurchasePriceBox = new TextBox { Header = "Закупочная / оригинальная цена TJS" };
        form.PackageCountBox = new TextBox { Header = "В упаковке, шт. (для цены за единицу)" };
        var photoButton = new Button { Content = "Фото товара…" };
        form.PhotoLabel = new TextBlock
        {
            Text = "Без фото",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220
        };
        var addButton = new Button { Content = "＋ Добавить строку" };
        var saveButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };

        var fields = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        // The grid has 3 equal columns and 5 rows: rows 0–2 hold the nine fields, row 3 the photo
        // picker, and row 4 the row buttons.
        for (var column = 0; column < 3; column++)
        {
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var row = 0; row < 5; row++)
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddImportField(fields, form.NameBox, 0, 0);
        AddImportField(fields, form.BarcodeBox, 0, 1);
        AddImportField(fields, form.CategoryBox, 0, 2);
        AddImportField(fields, form.MeasurementBox, 1, 0);
        AddImportField(fields, form.AmountBox, 1, 1);
        AddImportField(fields, form.ExpirationBox, 1, 2);
        AddImportField(fields, form.SalePriceBox, 2, 0);
        AddImportField(fields, form.PurchasePriceBox, 2, 1);
        AddImportField(fields, form.PackageCountBox, 2, 2);

        var photoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        photoPanel.Children.Add(photoButton);
        photoPanel.Children.Add(form.PhotoLabel);
        AddImportField(fields, photoPanel, 3, 0);

        var rowButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rowButtons.Children.Add(addButton);
        rowButtons.Children.Add(saveButton);
        rowButtons.Children.Add(deleteButton);
        Grid.SetRow(rowButtons, 4);
        // The row buttons span all three columns instead of sitting in column 0.
        Grid.SetColumnSpan(rowButtons, 3);
        fields.Children.Add(rowButtons);

        var showcaseBox = new CheckBox
        {
            Content = "Сразу на витрину (иначе останется на складе до перемещения)",
            IsChecked = true
        };
        var panel = new StackPanel { Spacing = 10, Width = 920 };
        panel.Children.Add(new TextBlock
        {
            Text = "Внесите товары, которые есть в наличии, без поставщика. Каждую строку можно менять до сохранения.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(form.List);
        panel.Children.Add(fields);
        panel.Children.Add(showcaseBox);
        panel.Children.Add(form.SummaryText);

        // In a desktop WinUI 3 app a ContentDialog needs XamlRoot before ShowAsync; otherwise
        // showing it fails.
        var dialog = new ContentDialog
        {
            Title = "Внести остатки",
            Content = new ScrollViewer { Content = panel, MaxHeight = 720 },
            PrimaryButtonText = "Сохранить в склад",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Handlers are attached only after every control is assigned, and ShowSelectedRow fills
        // the fields from the first row before the dialog opens.
        form.List.SelectionChanged += form.OnRowSelected;
        addButton.Click += form.OnAddRow;
        saveButton.Click += form.OnSaveRow;
        deleteButton.Click += form.OnDeleteRow;
        photoButton.Click += form.OnPickPhoto;
        dialog.PrimaryButtonClick += form.OnSaveToStock;
        form.ShowSelectedRow();

        // Any result other than Primary, including the close button or a dismissal, ends here
        // without saving.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Внесение остатков отменено.");
            return;
        }

        // The rows are copied after the dialog closes, so they include every edit made while it
        // was open.
        var rows = form.Rows.ToList();
        // A null check state counts as unchecked, so the goods stay in stock.
        var toShowcase = showcaseBox.IsChecked.GetValueOrDefault();
        var committed = await CommitFlexibleImportRowsAsync(rows, "Внести остатки", toShowcase);
        // Photos are attached only after the rows are committed.
        await AttachEnterStockPhotosAsync(rows, form.RowPhotos);
        PlaySuccessAnimation("Остатки внесены");
        RefreshAll(null);
        var placement = toShowcase
            ? " Товар сразу на витрине."
            : " Товар на складе — переместите на витрину, когда понадобится.";
        ShowAction($"Остатки внесены: товаров {committed.ProductsTouched} (новых {committed.CreatedProducts}, обновлено {committed.UpdatedProducts}), партий {committed.LotsAdded}.{placement}");
    }

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task EnrollFaceAsync()
    {
        // This value sets both the progress bar maximum and the "0/10" counter text.
        const int requiredSamples = 10;

        var enrollment = new FaceEnrollmentForm(this);
        // Without a face camera the dialog explains how to assign one and returns before any form
        // is built.
        if (faceCamera is null)
        {
            var noCamera = new ContentDialog
            {
                Title = "Нет камеры для распознавания",
                Content = new TextBlock
                {
                    Text = "Сначала назначьте камеру для учёта сотрудников: выберите камеру в списке, нажмите «Изменить» и отметьте «Учёт сотрудников — распознавать лица на этой камере».\n\nСовет: лучше всего работает камера на уровне лица — у входа или за прилавком.",
                    TextWrapping = TextWrapping.Wrap
                },
                CloseButtonText = "Понятно",
                XamlRoot = Content.XamlRoot
            };
            await noCamera.ShowAsync();
            return;
        }

        // Users are deduplicated by Id, keeping the first, and then sorted by display name in the
        // current culture, ignoring case.
        enrollment.Employees = users
            .Where(enrollment.IsEnrollable)
            .GroupBy(u => u.Id)
            .Select(g => g.First())
            .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // If no listed employee is the current user, including when the list is empty, the current
        // user goes first. The list is therefore never empty and SelectedIndex = 0 stays valid.
        if (enrollment.Employees.All(enrollment.IsNotCurrentUser))
        {
            enrollment.Employees.Insert(0, currentUser);
        }

        enrollment.EnrolledNow = enrolledFaceRecords;
        // The combo box items are built from Employees in the same order, so a selected index
        // refers to the same entry in Employees.
        enrollment.EmployeeBox = new ComboBox
        {
            Header = "Сотрудник",
            ItemsSource = enrollment.Employees.Select(u => u.DisplayName + " (" + RoleLabel(u.Role) + ")").ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        enrollment.EnrollmentState = new TextBlock
        {
            FontSize = 12,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        enrollment.Guidance = new TextBlock
        {
            Text = "Нажмите «Начать запись», встаньте перед камерой и смотрите в объектив.",
            TextWrapping = TextWrapping.Wrap
        };
        enrollment.ProgressBar = new ProgressBar { Minimum = 0, Maximum = requiredSamples, Value = 0 };
        enrollment.ProgressText = new TextBlock
        {
            Text = $"0/{requiredSamples}",
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var privacyNote = new TextBlock
        {
            Text = "Фото не сохраняются: IXROTO хранит только математический шаблон лица, восстановить по нему фотографию невозможно. Данные не покидают этот компьютер.",
            FontSize = 12,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        var panel = new StackPanel { Spacing = 10, Width = 400 };
        panel.Children.Add(enrollment.EmployeeBox);
        panel.Children.Add(enrollment.EnrollmentState);
        panel.Children.Add(enrollment.Guidance);
        panel.Children.Add(enrollment.ProgressBar);
        panel.Children.Add(enrollment.ProgressText);
        panel.Children.Add(privacyNote);

        enrollment.Dialog = new ContentDialog
        {
            Title = "Записать лицо",
            Content = panel,
            PrimaryButtonText = "Начать запись",
            SecondaryButtonText = "Удалить данные лица",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The selection handler is attached before the state text is first filled.
        // UpdateEnrollmentState then shows the status of the employee selected at index 0.
        enrollment.EmployeeBox.SelectionChanged += enrollment.OnEmployeeChanged;
        enrollment.UpdateEnrollmentState();
        enrollment.Dialog.PrimaryButtonClick += enrollment.OnStartRecording;
        enrollment.Dialog.SecondaryButtonClick += enrollment.OnDeleteFaceData;
        enrollment.Dialog.Closed += enrollment.OnDialogClosed;
        await enrollment.Dialog.ShowAsync();
    }
#endif

    private sealed partial class EnterStockForm(MainWindow owner)
    {
        public MainWindow Owner = owner;
        public ObservableCollection<ImportReviewRow> Rows = null!;
        public Dictionary<ImportReviewRow, string> RowPhotos = null!;
        public TextBlock SummaryText = null!;
        public ListView List = null!;
        public TextBox NameBox = null!;
        public TextBox BarcodeBox = null!;
        public ComboBox CategoryBox = null!;
        public TextBox MeasurementBox = null!;
        public TextBox AmountBox = null!;
        public TextBox ExpirationBox = null!;
        public TextBox SalePriceBox = null!;
        public TextBox PurchasePriceBox = null!;
        public TextBox PackageCountBox = null!;
        public TextBlock PhotoLabel = null!;
    }

    private sealed partial class FaceEnrollmentForm(MainWindow owner)
    {
        public MainWindow Owner = owner;
        public List<UserAccount> Employees = null!;
        public ComboBox EmployeeBox = null!;
        public TextBlock EnrollmentState = null!;
        public TextBlock Guidance = null!;
        public ProgressBar ProgressBar = null!;
        public TextBlock ProgressText = null!;
        public ContentDialog Dialog = null!;
    }
}
