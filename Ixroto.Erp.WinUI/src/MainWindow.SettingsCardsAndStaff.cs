/*
 * Builds the WinUI elements in code for the supplier-mode and older supplier-profile settings
 * cards and for the staff section. The staff flow runs in a fixed order. BuildStaffSection creates
 * the status text and content panel and stores them in fields. LoadStaffAsync then authenticates
 * and fetches the roster, keeps it in erpRoster, and calls RenderStaff, which builds one card per
 * store and one row per employee. Salary figures are shown only when the roster's IncludesSalary
 * flag is set. The file also holds helpers for temporary passwords, blank-string normalisation and
 * a lazily created supplier portal client.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns one of three layouts. Users who cannot manage get a read-only notice. When the mode
    /// is on and a profile is loaded, managers get a summary with edit and disable buttons. In
    /// every other case they get the enable button.
    /// </summary>
    private Border BuildSupplierModeCard()
    {
        var panel = new StackPanel { Spacing = 12 };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new TextBlock
        {
            Text = "Режим поставщика",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleRow.Children.Add(SupplierModeEnabled
            ? IxrotoErpUi.MakeBadge("включён", "IxrotoSuccessBrush")
            : IxrotoErpUi.MakeBadge("выключен", "IxrotoMutedTextBrush"));
        panel.Children.Add(titleRow);

        panel.Children.Add(new TextBlock
        {
            Text = "Включите, чтобы этот бизнес мог предлагать поставки аптекам IXROTO и вести собственный журнал " +
                   "доставок несистемным аптекам. Раздел «ПОСТАВКИ» появится в левом меню.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });

        // The property pattern is false when supplierModeStatus is null, so the suspension notice
        // appears only once a status has loaded with Suspended set. It is added before the
        // CanManage check, so every user sees it.
        if (supplierModeStatus is { Suspended: true })
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Аккаунт поставщика приостановлен администратором IXROTO. Обратитесь в поддержку.",
                Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // This early return means non-managers never see the profile summary or any action button.
        if (!CanManage)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Управление режимом поставщика доступно владельцу и администратору.",
                Foreground = IxrotoErpUi.Res("IxrotoWarnBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            return IxrotoErpUi.Card(panel, 18);
        }

        if (SupplierModeEnabled)
        {
            // If the mode is on but the status or its profile is null, control falls past this
            // block to the enable button, which opens the dialog with a null profile.
            var profile = supplierModeStatus?.Profile;
            if (profile is not null)
            {
                var summary = new StackPanel { Spacing = 4 };
                AddSettingsField(summary, "Название", profile.Name);
                AddSettingsField(summary, "Телефон", string.IsNullOrWhiteSpace(profile.Phone) ? "не указан" : profile.Phone);
                AddSettingsField(summary, "Регион", string.IsNullOrWhiteSpace(profile.Region) ? "не указан" : profile.Region);
                // A null, zero or negative minimum shows "не задана". The "0.##" format drops
                // trailing zeros, so 200 becomes "200 TJS" and 12.30 becomes "12.3 TJS".
                AddSettingsField(summary, "Мин. сумма заказа",
                    profile.MinOrderTotal is decimal min && min > 0 ? $"{min:0.##} TJS" : "не задана");
                panel.Children.Add(summary);

                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var editButton = IxrotoErpUi.SoftButton("Изменить профиль");
                // The returned task is discarded, so the click handler returns at once and nothing
                // here observes the dialog's outcome. This button passes the current profile,
                // whereas the enable button passes null.
                editButton.Click += (_, _) => _ = ShowEnableSupplierModeDialogAsync(profile);
                var disableButton = new Button
                {
                    Content = "Отключить режим",
                    Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
                };
                disableButton.Click += (_, _) => _ = ConfirmDisableSupplierModeAsync();
                actions.Children.Add(editButton);
                actions.Children.Add(disableButton);
                panel.Children.Add(actions);
                return IxrotoErpUi.Card(panel, 18);
            }
        }

        var enableButton = IxrotoErpUi.PrimaryButton("Включить режим поставщика");
        enableButton.HorizontalAlignment = HorizontalAlignment.Left;
        enableButton.Click += (_, _) => _ = ShowEnableSupplierModeDialogAsync(null);
        panel.Children.Add(enableButton);
        return IxrotoErpUi.Card(panel, 18);
    }

    /// <summary>
    /// Always shows the header and its edit button. The field summary appears only when
    /// supplierProfile is non-null. Unlike the supplier-mode card, this card does not check
    /// CanManage.
    /// </summary>
    private Border BuildLegacyProfileCard()
    {
        var panel = new StackPanel { Spacing = 10 };
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Профиль поставщика", FontWeight = FontWeights.Bold, FontSize = 20, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        var edit = IxrotoErpUi.SoftButton("Изменить");
        edit.VerticalAlignment = VerticalAlignment.Center;
        edit.Click += (_, _) => _ = ShowEditSupplierProfileDialogAsync();
        Grid.SetColumn(edit, 1);
        header.Children.Add(edit);
        panel.Children.Add(header);
        if (supplierProfile is { } p)
        {
            var summary = new StackPanel { Spacing = 4 };
            AddSettingsField(summary, "Название", p.Name);
            AddSettingsField(summary, "Email (логин, изменить нельзя)", p.ContactEmail);
            AddSettingsField(summary, "Телефон", string.IsNullOrWhiteSpace(p.Phone) ? "не указан" : p.Phone);
            AddSettingsField(summary, "Регион", string.IsNullOrWhiteSpace(p.Region) ? "не указан" : p.Region);
            AddSettingsField(summary, "Мин. сумма заказа",
                p.MinOrderTotal is decimal min && min > 0 ? $"{min:0.##} TJS" : "не задана");
            // The UTC timestamp is converted to the machine's local time before formatting. In a
            // UTC+5 zone, a registration at 23:30 UTC therefore shows the following day.
            AddSettingsField(summary, "Зарегистрирован", p.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy"));
            panel.Children.Add(summary);
        }
        return IxrotoErpUi.Card(panel, 18);
    }

    /// <summary>
    /// Stacks a small muted label above a larger value. The value's text is selectable and wraps,
    /// so long names or emails stay copyable.
    /// </summary>
    private void AddSettingsField(StackPanel host, string label, string value)
    {
        var field = new StackPanel { Spacing = 1 };
        field.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush") });
        field.Children.Add(new TextBlock { Text = value, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        host.Children.Add(field);
    }

    // ---- Employees ----

    private FrameworkElement BuildStaffSection()
    {
        // The status text and content panel are kept in fields so LoadStaffAsync and RenderStaff
        // can update them later. Calling this method again replaces both fields, so later loads
        // write into the newest section.
        erpStaffStatus = new TextBlock
        {
            Text = "Загружаем сотрудников…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        erpStaffContent = new StackPanel { Spacing = 12 };

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(IxrotoErpUi.GradientHeader("Сотрудники", "Команда сети — роли, графики и фонд зарплат"));
        body.Children.Add(erpStaffStatus);
        body.Children.Add(erpStaffContent);
        return IxrotoErpUi.WrapScroll(body);
    }

    private async Task LoadStaffAsync()
    {
        // Does nothing until BuildStaffSection has created the fields. The loading flag stops a
        // second load while one is running, and the finally block always clears it.
        if (erpStaffLoading || erpStaffStatus is null || erpStaffContent is null) return;
        erpStaffLoading = true;
        erpStaffStatus.Visibility = Visibility.Visible;
        erpStaffStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpStaffStatus.Text = "Загружаем сотрудников…";
        try
        {
            // If authentication fails, the warning replaces the loading text. The previously
            // rendered roster, if any, stays in the content panel.
            if (!await EnsureErpAuthAsync())
            {
                erpStaffStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpStaffStatus.Text = "Нужен вход на сервер, чтобы показать сотрудников.";
                return;
            }
            // The request is made with CancellationToken.None, so once started it cannot be
            // cancelled from here.
            var roster = await syncClient.GetStaffRosterAsync(30, CancellationToken.None);
            // The roster is cached before rendering, so it is kept even if RenderStaff throws.
            erpRoster = roster;
            RenderStaff(roster);
        }
        catch (Exception exception)
        {
            // RenderStaff collapses the status before building cards. Setting it visible here
            // keeps the error readable if rendering fails part-way. A fetch failure leaves any
            // earlier cards below the message.
            erpStaffStatus.Visibility = Visibility.Visible;
            erpStaffStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpStaffStatus.Text = $"Не удалось загрузить сотрудников: {exception.Message}";
        }
        finally
        {
            erpStaffLoading = false;
        }
    }

    /// <summary>
    /// Clears the old cards first, then decides between an empty message and full output by the
    /// staff total across all stores. For example, two stores with 0 and 0 staff show only the
    /// message. Stores with 0 and 3 staff show both cards, and the empty one reads "Нет
    /// сотрудников.".
    /// </summary>
    private void RenderStaff(StaffRosterDto roster)
    {
        if (erpStaffStatus is null || erpStaffContent is null) return;
        erpStaffContent.Children.Clear();

        if (roster.Stores.Sum(s => s.Staff.Count) == 0)
        {
            erpStaffStatus.Visibility = Visibility.Visible;
            erpStaffStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpStaffStatus.Text = "Пока нет сотрудников. Добавьте их на карточке аптеки во вкладке «Аптеки и склады».";
            return;
        }

        erpStaffStatus.Visibility = Visibility.Collapsed;

        // The payroll tile needs both the IncludesSalary flag and a non-null total. The decimal is
        // cast to double because FmtMoney takes a double.
        if (roster.IncludesSalary && roster.TotalMonthlyPayroll is { } total)
        {
            var summary = IxrotoErpUi.MetricTile("\uE7EF", "Фонд зарплат сети", IxrotoErpUi.FmtMoney((double)total) + "/мес", "IxrotoAccentEmerald");
            summary.HorizontalAlignment = HorizontalAlignment.Left;
            summary.MinWidth = 280;
            erpStaffContent.Children.Add(summary);
        }

        foreach (var store in roster.Stores)
        {
            erpStaffContent.Children.Add(BuildStoreRosterCard(store, roster.IncludesSalary));
        }
    }

    /// <summary>
    /// IsWarehouse picks the accent, indigo for warehouses and teal for pharmacies. That accent
    /// drives the icon chip, and the type badge uses the matching brush.
    /// </summary>
    private Border BuildStoreRosterCard(StaffRosterStoreDto store, bool includesSalary)
    {
        var warehouse = IxrotoErpUi.IsWarehouse(store.StoreType);
        var accent = warehouse ? "IxrotoAccentIndigo" : "IxrotoAccentTeal";

        var panel = new StackPanel { Spacing = 10 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var chip = IxrotoErpUi.IconChip(warehouse ? "\uEC59" : "\uE719", accent, 34);
        chip.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(chip);
        header.Children.Add(new TextBlock
        {
            Text = store.StoreName,
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(IxrotoErpUi.MakeBadge(warehouse ? "Склад" : "Аптека", warehouse ? "IxrotoAccentIndigoBrush" : "IxrotoAccentTealBrush"));
        header.Children.Add(IxrotoErpUi.MakeBadge($"Сотрудников: {store.Staff.Count}", "IxrotoMutedTextBrush"));
        // Like the network tile, the per-store payroll badge needs both the salary flag and a
        // non-null MonthlyPayroll.
        if (includesSalary && store.MonthlyPayroll is { } sum)
        {
            header.Children.Add(IxrotoErpUi.MakeBadge("Фонд ЗП: " + IxrotoErpUi.FmtMoney((double)sum) + "/мес", "IxrotoAccentDarkBrush"));
        }
        panel.Children.Add(header);

        // A store with no staff still gets a card with its header, so every store in the roster
        // stays visible.
        if (store.Staff.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Нет сотрудников.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
            return IxrotoErpUi.WrapCard(panel);
        }

        foreach (var employee in store.Staff)
        {
            panel.Children.Add(BuildEmployeeRow(employee, includesSalary));
        }
        return IxrotoErpUi.WrapCard(panel);
    }

    /// <summary>
    /// Lays each employee out in four columns: avatar, a star-width main column with name and
    /// details, salary, and edit button. The last two columns are filled only when their conditions
    /// hold.
    /// </summary>
    private Border BuildEmployeeRow(EmployeeProfileDto employee, bool includesSalary)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Inactive employees get a rose avatar at 0.7 opacity plus a "Отключён" badge, so they
        // stand out without being hidden.
        var avatar = IxrotoErpUi.IconChip("\uE77B", employee.IsActive ? "IxrotoAccentTeal" : "IxrotoAccentRose", 38);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        if (!employee.IsActive) avatar.Opacity = 0.7;
        grid.Children.Add(avatar);

        var main = new StackPanel { Spacing = 3 };
        main.VerticalAlignment = VerticalAlignment.Center;
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        nameRow.Children.Add(new TextBlock
        {
            Text = employee.DisplayName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        nameRow.Children.Add(IxrotoErpUi.MakeBadge(RoleLabel(employee.Role), "IxrotoInfoBrush"));
        if (!employee.IsActive)
        {
            nameRow.Children.Add(IxrotoErpUi.MakeBadge("Отключён", "IxrotoMutedTextBrush"));
        }
        main.Children.Add(nameRow);

        // The details line always starts with the user name and appends only non-blank fields,
        // joined by " · ". For example, user1 with position "Фармацевт" and nothing else gives
        // "@user1 · Фармацевт".
        var meta = new List<string> { "@" + employee.UserName };
        if (!string.IsNullOrWhiteSpace(employee.Position)) meta.Add(employee.Position!);
        if (!string.IsNullOrWhiteSpace(employee.Phone)) meta.Add(employee.Phone!);
        if (!string.IsNullOrWhiteSpace(employee.WorkSchedule)) meta.Add(employee.WorkSchedule!);
        // The hire date, when present, is added last in dd.MM.yyyy form after the prefix "с".
        if (employee.HireDate is { } hire) meta.Add($"с {hire:dd.MM.yyyy}");
        main.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(main, 1);
        grid.Children.Add(main);

        // Salary shows only when the roster includes salaries and this employee has one. Otherwise
        // column 2 stays empty.
        if (includesSalary && employee.Salary is { } salary)
        {
            var sal = new TextBlock
            {
                Text = IxrotoErpUi.FmtMoney((double)salary) + "/мес",
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(sal, 2);
            grid.Children.Add(sal);
        }

        // The edit button opens the employee editor, which saves the changes to the server.
        if (CanManage)
        {
            // The salary flag is passed on to the editor together with the employee.
            var edit = IxrotoErpUi.SoftButton("Изменить");
            edit.VerticalAlignment = VerticalAlignment.Center;
            edit.Click += (_, _) => _ = ShowEditEmployeeDialogAsync(employee, includesSalary);
            Grid.SetColumn(edit, 3);
            grid.Children.Add(edit);
        }

        // The row is wrapped in a rounded, bordered Border so it reads as its own tile inside the
        // store card.
        return new Border
        {
            Child = grid,
            Background = IxrotoErpUi.Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = IxrotoErpUi.Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10, 12, 10),
        };
    }

    /// <summary>
    /// Shows the new login and the generated password in a dark dialog with a single close button.
    /// The dialog's XamlRoot comes from Content, so the window's content must already be set when
    /// this is called. Callers that await this resume only after the dialog is dismissed.
    /// </summary>
    private async Task ShowTempPasswordAsync(string displayName, string userName, string password, string storeName)
    {
        var dialog = new ContentDialog
        {
            Title = "Сотрудник создан",
            Content = $"{displayName}\nЛогин: @{userName}\nВременный пароль: {password}\n\nСохраните пароль — сотрудник сможет входить через IXROTO Fresh.",
            PrimaryButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ElementTheme.Dark,
            XamlRoot = Content!.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Builds 8 characters, each picked independently with RandomNumberGenerator.GetInt32 from a
    /// 32-symbol alphabet, giving 32^8 = 2^40 possible passwords. The alphabet leaves out I, O, 0
    /// and 1, so look-alike characters never appear.
    /// </summary>
    private static string GenerateTempPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, 8).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    /// <summary>
    /// Turns blank input into null and trims everything else, so "  x " becomes "x" and "   "
    /// becomes null. Null input also returns null, because IsNullOrWhiteSpace accepts null.
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Creates the client on first access and reuses it afterwards. The base address is read from
    /// apiBase only at that first access, and new Uri throws if apiBase is not an absolute URI.
    /// </summary>
    private SupplierPortalClient SupplierClient =>
        supplierClientField ??= new SupplierPortalClient(new HttpClient { BaseAddress = new Uri(apiBase) });
}
