namespace Ixroto.App.WinUI;

/// <summary>
/// The IComponentConnector members the XAML compiler would generate for the window (it can't run
/// here). The window is built in code, so no XAML tree calls Connect and there are no x:Bind
/// connectors; the lists bind through BindListSources.
/// </summary>
public sealed partial class MainWindow
{
    public void Connect(int connectionId, object target)
    {
    }

    public Microsoft.UI.Xaml.Markup.IComponentConnector? GetBindingConnector(int connectionId, object target) => null;
}
