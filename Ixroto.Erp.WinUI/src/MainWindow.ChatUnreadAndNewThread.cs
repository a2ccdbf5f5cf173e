/*
 * Keeps the unread badges in the chat thread list current and creates new chat threads through a
 * modal dialog. ApplyChatUnreadCounts rebuilds the shared chatThreads list from a per-thread count
 * map and forces the currently selected thread to zero. OpenCreateChatThreadDialogAsync sends the
 * entered title through syncClient and returns the created thread, or null if none was created.
 */
using Ixroto.Application;
using Ixroto.Application.Chat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    private void ApplyChatUnreadCounts(Dictionary<Guid, int> perThread)
    {
        // The records are replaced with with-expressions, not mutated, so the whole list is
        // rebuilt. For example, perThread {A: 3, B: 2} with A selected gives A 0 and B 2, and a
        // thread missing from the map gets 0 from GetValueOrDefault.
        chatThreads = chatThreads
            .Select(t => t with { UnreadCount = t.Id == chatSelectedThreadId ? 0 : perThread.GetValueOrDefault(t.Id) })
            .ToList();
    }

    private async Task<ChatThreadDto?> OpenCreateChatThreadDialogAsync()
    {
        ChatThreadDto? created = null;
        var dialog = new ContentDialog
        {
            Title = "Новый чат",
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        dialog.Content = IxrotoErpUi.DialogField("Тема", out TextBox titleBox);
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // The deferral makes the dialog wait for this async handler before deciding whether to
            // close. The outer finally completes it on every path.
            var deferral = args.GetDeferral();
            try
            {
                // Disabling the button blocks a second submit while the request runs; the inner
                // finally turns it back on.
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    created = await syncClient.CreateChatThreadAsync(new CreateChatThreadRequest(titleBox.Text ?? ""), CancellationToken.None);
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    // Cancel keeps the dialog open so the error stays visible and the user can
                    // retry; created stays null.
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось создать чат: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally { s.IsPrimaryButtonEnabled = true; }
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        // Null when the dialog was closed with the close button, including after failed attempts.
        return created;
    }
}
