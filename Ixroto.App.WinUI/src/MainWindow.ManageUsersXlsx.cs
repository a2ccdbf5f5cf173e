using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Application.Security;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Window = Microsoft.UI.Xaml.Window;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.ChatAttachmentsErpPanel.cs, the one built.
#if IXROTO_OTHER_VERSION
    private enum ErpTab { Dashboard, Network, Replenishment, Search, Prices, Transfers }
#endif

    private enum SupplierImportMode { CatalogOnly, IncomingSupply, PriceList = CatalogOnly }

    /// <summary>
    /// Only store owners and administrators may open this dialog. With the server available,
    /// changes go to the server first and the returned account is mirrored locally. Otherwise they
    /// are kept local only.
    /// </summary>
    private async void ManageUsersButton_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role is not (UserRole.StoreOwner or UserRole.StoreAdmin))
        {
            ShowAction("Пользователи доступны только владельцу или администратору.");
            return;
        }

        var remoteLoaded = false;
        var remoteUsers = new List<UserAccount>();
        // In alpha mode without an existing session, the server is skipped entirely. Outside alpha
        // mode, failed authentication aborts the dialog.
        if (!AlphaMode.IsEnabled || syncClient.IsAuthenticated)
        {
            var authenticated = await EnsureSyncAuthenticatedAsync(false);
            if (!authenticated && !AlphaMode.IsEnabled)
            {
                return;
            }

            if (syncClient.IsAuthenticated)
            {
                try
                {
                    var remote = await syncClient.GetUsersAsync(storeId, CancellationToken.None);
                    remoteUsers = [.. remote.Select(ToLocalUser)];
                    remoteLoaded = true;
                }
                catch (Exception exception) when (AlphaMode.IsEnabled)
                {
                    ShowAction("Сервер пользователей недоступен, открыт локальный список: " + exception.Message);
                }
            }
        }

        await EnsureAlphaLocalUsersAsync();

        // An empty list, whether from the server or because nothing loaded, is replaced by the
        // local users of this store. remoteLoaded still decides where create and save go.
        if (remoteUsers.Count == 0)
        {
            remoteUsers = users.Where(x => x.StoreId == storeId).OrderBy(x => x.DisplayName).ToList();
        }

        var userList = new ListView
        {
            ItemsSource = remoteUsers.Select(x => $"{x.DisplayName} · {x.UserName} · {RoleLabel(x.Role)} · {(x.IsActive ? "активен" : "выключен")}").ToList(),
            Height = 180
        };
        var login = new TextBox { Header = "Логин кассира" };
        var displayName = new TextBox { Header = "Имя на экране" };
        var password = new PasswordBox { Header = "Временный пароль" };
        // Not synced to the selection. Saving applies this box's state to whichever user is
        // selected, and an unknown state counts as inactive.
        var isActive = new CheckBox { Content = "Выбранный пользователь активен", IsChecked = true };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(userList);
        panel.Children.Add(new TextBlock { Text = "Создание нового кассира" });
        panel.Children.Add(login);
        panel.Children.Add(displayName);
        panel.Children.Add(password);
        panel.Children.Add(isActive);
        var dialog = new ContentDialog { Title = "Управление пользователями", Content = panel, PrimaryButtonText = "Создать кассира", SecondaryButtonText = "Сохранить выбранного", CloseButtonText = "Закрыть", XamlRoot = Content.XamlRoot };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(login.Text) || string.IsNullOrWhiteSpace(password.Password))
            {
                ShowAction("Кассир не создан: логин и пароль обязательны.");
                return;
            }

            // The local record always stores a hash computed here from the typed password,
            // whatever hash the server reply carries. A blank display name falls back to the
            // trimmed login.
            var localUser = remoteLoaded
                ? ToLocalUser(await syncClient.CreateUserAsync(new CreateStoreUserRequest(storeId, login.Text.Trim(), string.IsNullOrWhiteSpace(displayName.Text) ? login.Text.Trim() : displayName.Text.Trim(), password.Password, UserRole.Cashier), CancellationToken.None)) with { PasswordHash = PasswordHasher.Hash(password.Password) }
                : new UserAccount(Guid.NewGuid(), storeId, login.Text.Trim(), string.IsNullOrWhiteSpace(displayName.Text) ? login.Text.Trim() : displayName.Text.Trim(), UserRole.Cashier, true, PasswordHasher.Hash(password.Password));
            UpsertLocalUser(localUser);
            await PersistReferenceDataChangeAsync();
            PlaySuccessAnimation("Кассир создан");
            ShowAction(remoteLoaded
                ? "Кассир создан и сохранен: " + login.Text.Trim() + "."
                : "Кассир создан локально: " + login.Text.Trim() + ". Выполните синхронизацию, чтобы сервер тоже знал этого кассира.");
        }
        else if (result == ContentDialogResult.Secondary && userList.SelectedIndex >= 0)
        {
            var selected = remoteUsers[userList.SelectedIndex];
            // A blank password keeps the existing hash. Only a typed one replaces it.
            var nextPassword = string.IsNullOrWhiteSpace(password.Password) ? null : password.Password;
            var localUser = remoteLoaded
                ? ToLocalUser(await syncClient.UpdateUserAsync(selected.Id, new UpdateStoreUserRequest(isActive.IsChecked ?? false, nextPassword), CancellationToken.None)) with
                {
                    PasswordHash = nextPassword is null ? selected.PasswordHash : PasswordHasher.Hash(nextPassword)
                }
                : selected with { IsActive = isActive.IsChecked ?? false, PasswordHash = nextPassword is null ? selected.PasswordHash : PasswordHasher.Hash(nextPassword) };
            UpsertLocalUser(localUser);
            await PersistReferenceDataChangeAsync();
            PlaySuccessAnimation("Пользователь сохранен");
            ShowAction(remoteLoaded
                ? "Пользователь обновлен: " + selected.UserName + "."
                : "Пользователь обновлен локально: " + selected.UserName + ". Выполните синхронизацию позже.");
        }
    }

    private static async Task WriteXlsx(global::Windows.Storage.StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        await using var stream = await file.OpenStreamForWriteAsync();
        // Truncates an existing file first. A shorter package written over a longer one would
        // leave trailing bytes and corrupt the archive.
        stream.SetLength(0);
        using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(
            stream,
            DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
        var worksheetPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
        var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
        worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);

        var sheets = workbookPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
        // Sheet Id is the relationship id linking this entry to the worksheet part. Without it the
        // workbook cannot find its sheet.
        sheets.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1U,
            Name = "IXROTO отчет"
        });
        // Header row first. An empty rows list yields a header-only sheet.
        sheetData.Append(CreateExcelRow("Раздел", "Показатель", "Значение", "Деталь"));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Metric, row.Value, row.Detail));
        }
        workbookPart.Workbook.Save();
    }
}

internal readonly record struct CameraStatus(CameraConnState State, string Message);
