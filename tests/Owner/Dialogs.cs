using System.Collections;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The user's answer to the app's dialogs (DisplayAlert, DisplayPromptAsync, DisplayActionSheet).
/// On a phone the platform shows them; headless, MAUI keeps each request as a pending action of
/// the page that asked until that page gets a platform view, so the test reads the request from
/// there, takes it off the list and answers it with the arguments' own SetResult.
/// </summary>
public static class Dialogs
{
    private static readonly FieldInfo PendingActions =
        typeof(Page).GetField("_pendingActions", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Waits for the app to ask a dialog of this kind (AlertArguments, PromptArguments, ActionSheetArguments) and takes it.</summary>
    public static T Dialog<T>(this OwnerPhone phone, Func<T, bool>? match = null) where T : class
    {
        T? found = null;
        phone.Wait(() => (found = Take(phone, match)) is not null, "the app to ask a " + typeof(T).Name);
        return found!;
    }

    /// <summary>Answers the next alert: true is its accept button.</summary>
    public static AlertArguments Alert(this OwnerPhone phone, bool accept = true)
    {
        var alert = phone.Dialog<AlertArguments>();
        alert.SetResult(accept);
        return alert;
    }

    /// <summary>Types <paramref name="text"/> into the next prompt and accepts it (null cancels it).</summary>
    public static PromptArguments Prompt(this OwnerPhone phone, string? text)
    {
        var prompt = phone.Dialog<PromptArguments>();
        prompt.SetResult(text!);
        return prompt;
    }

    private static T? Take<T>(OwnerPhone phone, Func<T, bool>? match) where T : class
    {
        foreach (var page in Pages(phone.Root))
        {
            var pending = (IList)PendingActions.GetValue(page)!;
            foreach (var action in pending.Cast<Action>().ToList())
            {
                var arguments = action.Target?.GetType().GetFields().Where(f => f.FieldType == typeof(T))
                    .Select(f => (T?)f.GetValue(action.Target)).FirstOrDefault(a => a is not null);
                if (arguments is null || match?.Invoke(arguments) == false) continue;
                pending.Remove(action);
                return arguments;
            }
        }

        return null;
    }

    /// <summary>Every page the window holds: the root, the shell's or navigation page's stack and the modal pages.</summary>
    private static IEnumerable<Page> Pages(Page? root)
    {
        var seen = new HashSet<Page>();
        var next = new Queue<Page>();
        if (root is not null) next.Enqueue(root);
        while (next.TryDequeue(out var page))
        {
            if (!seen.Add(page)) continue;
            yield return page;
            var more = page.Navigation.NavigationStack.Concat(page.Navigation.ModalStack);
            if (page is Shell { CurrentPage: { } current }) more = more.Append(current);
            if (page is NavigationPage navigation) more = more.Concat(navigation.Navigation.NavigationStack);
            foreach (var inner in more.OfType<Page>()) next.Enqueue(inner);
        }
    }
}
