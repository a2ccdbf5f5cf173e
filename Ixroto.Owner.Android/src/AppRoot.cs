/*
 * Changes the app's root view by resetting the bottom sheet and then calling whichever handler is
 * assigned; with no handler set, only the reset happens.
 */
namespace Ixroto.Owner.Android;

public static class AppRoot
{
    public static Action<RootKind>? SetRootHandler { get; set; }
    public static Action<Page>? SetRootPageHandler { get; set; }

    public static void SetRoot(RootKind kind)
    {
        BottomSheet.Reset();
        SetRootHandler?.Invoke(kind);
    }

    public static void SetRootPage(Page page)
    {
        BottomSheet.Reset();
        SetRootPageHandler?.Invoke(page);
    }
}
