using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Windows.UI;

namespace Ixroto.App.WinUI;

/// <summary>
/// What the XAML compiler would generate from App.xaml, which is not compiled here, and the
/// resources the code looks up by key (App.xaml itself holds none): the WinUI control styles
/// (AccentButtonStyle among them), the Ixroto*Brush colours and IxrotoCardStyle. The control
/// metadata comes from XamlControlsXamlMetaDataProvider, which generated XAML code would hand on to.
/// </summary>
public partial class App
{
    private readonly XamlControlsXamlMetaDataProvider controlsMetadata = new();

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        AddBrush("IxrotoTextBrush", 0x0F172A);
        AddBrush("IxrotoMutedTextBrush", 0x64748B);
        AddBrush("IxrotoTextSecondaryBrush", 0x475569);
        AddBrush("IxrotoDangerBrush", 0xDC2626);
        AddBrush("IxrotoWarnBrush", 0xD97706);
        AddBrush("IxrotoWarningTextBrush", 0x92400E);
        AddBrush("IxrotoSuccessBrush", 0x16A34A);
        AddBrush("IxrotoInfoBrush", 0x0284C7);
        AddBrush("IxrotoAccentBrush", 0x0F766E);
        AddBrush("IxrotoAccentDarkBrush", 0x0B5A54);
        AddBrush("IxrotoSurfaceBrush", 0xFFFFFF);
        AddBrush("IxrotoSurfaceSoftBrush", 0xF8FAFC);
        AddBrush("IxrotoBorderBrush", 0xE2E8F0);
        AddBrush("IxrotoPillBrush", 0xCCFBF1);

        var card = new Style(typeof(Border));
        card.Setters.Add(new Setter(Border.BackgroundProperty, Resources["IxrotoSurfaceBrush"]));
        card.Setters.Add(new Setter(Border.BorderBrushProperty, Resources["IxrotoBorderBrush"]));
        card.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        card.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12)));
        card.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(16)));
        Resources["IxrotoCardStyle"] = card;
    }

    private void AddBrush(string key, uint rgb) =>
        Resources[key] = new SolidColorBrush(Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    public IXamlType GetXamlType(Type type) => controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controlsMetadata.GetXmlnsDefinitions();
}
