/*
 * Searches stock across the chain for the text in erpSearchBox, reports progress and errors in
 * erpSearchStatus, and passes the results to RenderStockSearch.
 */
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Xaml;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async Task SearchChainStockAsync()
    {
        if (erpSearchBox is null || erpSearchStatus is null || erpSearchResults is null)
        {
            return;
        }

        var query = erpSearchBox.Text?.Trim() ?? string.Empty;
        // A query shorter than two characters after trimming is rejected before any network call,
        // and results already on screen stay in place.
        if (query.Length < 2)
        {
            erpSearchStatus.Foreground = Res("IxrotoWarnBrush");
            erpSearchStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        erpSearchResults.Children.Clear();
        erpSearchStatus.Visibility = Visibility.Visible;
        erpSearchStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpSearchStatus.Text = "Ищем по сети…";

        try
        {
            // Authentication is checked before searching; a false result stops here with a sign-in
            // message.
            if (!await EnsureErpAuthAsync())
            {
                erpSearchStatus.Foreground = Res("IxrotoWarnBrush");
                erpSearchStatus.Text = "Нужен вход на сервер, чтобы искать по сети.";
                return;
            }

            // Passing CancellationToken.None means a search that has been sent cannot be cancelled
            // from this method.
            var items = await syncClient.SearchChainStockAsync(query, 60, CancellationToken.None);
            RenderStockSearch(items);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the auth check, ends up as red status text.
            erpSearchStatus.Foreground = Res("IxrotoDangerBrush");
            erpSearchStatus.Text = "Не удалось выполнить поиск: " + ex.Message;
        }
    }
}
