using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Ixroto.Admin.WinUI;

/// <summary>
/// The admin console has no App.xaml. The control metadata comes from XamlControlsXamlMetaDataProvider,
/// which generated XAML code would otherwise hand on to.
/// </summary>
public partial class App : Microsoft.UI.Xaml.Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider controlsMetadata = new();
    private Window? window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// What App.xaml would merge: the WinUI control styles and theme brushes MainWindow uses.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }

    public IXamlType GetXamlType(Type type) => controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controlsMetadata.GetXmlnsDefinitions();
}
