// Members of MainWindow.LinksAndDistributionOrders.cs written against another version of the
// program (other client APIs, types or UI helpers). Nothing in the build calls them; this file is
// kept for reference and is excluded from the build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application.Suppliers;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // ── Диалог «Пригласить поставщика» (code-behind, без .xaml) ─────

    private async Task ShowSupplierInviteDialogAsync()
    {
        // Collects optional contact details and asks the gateway for an invite. It shows the
        // returned code, then reloads and re-renders the supplier's own links. Without a gateway
        // the method does nothing.
        if (supplyGateway is null) return;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Создайте приглашение и передайте код поставщику. Он активирует связь на своём ПК в разделе «Поставки» (введя код вручную).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            MaxWidth = 420,
        });
        var nameBox = new TextBox { Header = "Название аптеки (необязательно)" };
        var emailBox = new TextBox { Header = "Е-mail поставщика", PlaceholderText = "supplier@example.com" };
        var phoneBox = new TextBox { Header = "Телефон", PlaceholderText = "+7(999)000-00-00" };
        var noteBox = new TextBox { Header = "Комментарий (необязательно)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64 };
        panel.Children.Add(nameBox);
        // Two equal star columns place email and phone side by side, each half the row's width.
        var contactRow = new Grid { ColumnSpacing = 10 };
        contactRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contactRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(emailBox, 0);
        contactRow.Children.Add(emailBox);
        Grid.SetColumn(phoneBox, 1);
        contactRow.Children.Add(phoneBox);
        panel.Children.Add(contactRow);
        panel.Children.Add(noteBox);
        var dialog = new ContentDialog
        {
            Title = "Пригласить поставщика",
            Content = panel,
            PrimaryButtonText = "Создать код",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // All fields are trimmed; an empty or whitespace-only value is sent to the gateway as
        // null.
        var storeName = nameBox.Text.Trim();
        var supplierEmail = emailBox.Text.Trim();
        var supplierPhone = phoneBox.Text.Trim();
        var note = noteBox.Text.Trim();
        try
        {
            var invite = await supplyGateway.CreateInviteAsync(
                string.IsNullOrWhiteSpace(storeName) ? null : storeName,
                string.IsNullOrWhiteSpace(supplierEmail) ? null : supplierEmail,
                string.IsNullOrWhiteSpace(supplierPhone) ? null : supplierPhone,
                string.IsNullOrWhiteSpace(note) ? null : note,
                CancellationToken.None);
            // When no name was entered, the code dialog uses the generic phrase "вашего
            // поставщика".
            await ShowInviteCodeAsync(invite, string.IsNullOrWhiteSpace(storeName) ? "вашего поставщика" : storeName);
            // The links are reloaded only after the code dialog has been awaited, so the new
            // invite appears once that dialog closes.
            supplierOwnLinks = await supplyGateway.ListLinksAsync(CancellationToken.None);
            RenderSupplierOwnLinks();
        }
        catch (Exception ex)
        {
            // Any exception from creating the invite, showing the code or reloading the links ends
            // here as one error dialog.
            await IxrotoErpUi.ErrorDialog(Content.XamlRoot, "Не удалось создать приглашение", ex.Message);
        }
    }
}
