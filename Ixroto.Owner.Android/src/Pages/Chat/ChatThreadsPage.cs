/*
 * Lists the staff chat threads. On every appearance it clears the list, shows a skeleton
 * placeholder, fetches the threads and replaces the placeholder with one row per thread, newest
 * activity first. Tapping a row navigates to "chatmessages" with the thread object under the
 * "thread" key, which is the query the messages page reads. A null result and an exception each
 * leave the list empty with an explanation in the status label.
 */
using Ixroto.Application.Chat;

namespace Ixroto.Owner.Android.Pages.Chat;

/// <summary>
/// The staff chat's threads with their unread counts (GET /api/chat/threads); a thread opens on
/// the "chatmessages" route.
/// </summary>
public sealed class ChatThreadsPage : ContentPage
{
    private readonly ApiClient api;
    private readonly VerticalStackLayout listHost = new() { Spacing = 4 };
    private readonly Label statusLabel = UI.Muted(string.Empty);

    public ChatThreadsPage()
    {
        api = AppServices.Get<ApiClient>();
        Title = "Чат";
        BackgroundColor = Theme.Background;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 12,
                Children = { UI.Card(listHost), statusLabel }
            }
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Cleared on every appearance so a return to the page does not stack a second copy of the
        // list.
        listHost.Children.Clear();
        listHost.Children.Add(SkeletonView.SkeletonList(3));
        try
        {
            var threads = await api.GetAsync<List<ChatThreadDto>>("/api/chat/threads");
            // The skeleton is removed before the result is examined, so none of the paths below
            // leave it on screen.
            listHost.Children.Clear();
            if (threads is null)
            {
                statusLabel.Text = "Чат недоступен. Проверьте подключение.";
                return;
            }
            if (threads.Count == 0) listHost.Children.Add(new EmptyStateView("\uE0B7", "Пока нет ни одного чата."));
            // Sorted by last message time, newest first.
            foreach (var thread in threads.OrderByDescending(x => x.LastMessageAtUtc))
            {
                // A thread without a last-message preview reads "no messages"; otherwise the
                // preview is prefixed with the sender's name.
                var preview = thread.LastMessagePreview is null ? "Нет сообщений" : $"{thread.LastSenderName}: {thread.LastMessagePreview}";
                // The unread counter is passed as a trailing view only when the count is positive,
                // so read threads show just the chevron.
                listHost.Children.Add(new ListRow(
                    thread.Title,
                    preview,
                    trailing: thread.UnreadCount > 0 ? Badge.Counter(thread.UnreadCount) : null,
                    chevron: true,
                    onTap: () => Shell.Current.GoToAsync("chatmessages", new Dictionary<string, object> { ["thread"] = thread }),
                    leading: new Avatar(thread.Title, 40)));
            }
            statusLabel.Text = string.Empty;
        }
        catch (Exception ex)
        {
            listHost.Children.Clear();
            statusLabel.Text = "Нет связи: " + Formats.Friendly(ex);
        }
    }
}
