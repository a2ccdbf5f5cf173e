/*
 * Registers the WinUI control styles and named solid brushes as app resources, and answers XAML
 * type lookups by passing each one to the controls metadata provider.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Windows.UI;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// What App.xaml would hold: the WinUI control styles and the brushes IxrotoErpUi.Res looks up.
/// The control metadata comes from XamlControlsXamlMetaDataProvider, which generated XAML code
/// would otherwise hand on to.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider controlsMetadata = new();

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        AddBrush("IxrotoTextBrush", 0x0F172A);
        AddBrush("IxrotoMutedTextBrush", 0x64748B);
        AddBrush("IxrotoDangerBrush", 0xDC2626);
        AddBrush("IxrotoWarnBrush", 0xD97706);
        AddBrush("IxrotoSuccessBrush", 0x16A34A);
        AddBrush("IxrotoInfoBrush", 0x0284C7);
        AddBrush("IxrotoAccentBrush", 0x0F766E);
        AddBrush("IxrotoAccentDarkBrush", 0x0B5A54);
        AddBrush("IxrotoSurfaceBrush", 0xFFFFFF);
        AddBrush("IxrotoSurfaceSoftBrush", 0xF8FAFC);
        AddBrush("IxrotoBorderBrush", 0xE2E8F0);
        AddBrush("IxrotoFieldBrush", 0xF1F5F9);

        // Accent keys are prefixes: IconChip reads "<accent>Brush" and "<accent>SoftBrush".
        AddAccent("IxrotoAccentTeal", 0x0D9488, 0xCCFBF1);
        AddAccent("IxrotoAccentSky", 0x0284C7, 0xE0F2FE);
        AddAccent("IxrotoAccentIndigo", 0x4F46E5, 0xE0E7FF);
        AddAccent("IxrotoAccentEmerald", 0x059669, 0xD1FAE5);
        AddAccent("IxrotoAccentAmber", 0xD97706, 0xFEF3C7);
        AddAccent("IxrotoAccentRose", 0xE11D48, 0xFFE4E6);
    }

    private void AddAccent(string accentKey, uint rgb, uint softRgb)
    {
        AddBrush(accentKey + "Brush", rgb);
        AddBrush(accentKey + "SoftBrush", softRgb);
    }

    /// <summary>
    /// The shifts split a 0xRRGGBB value, and each byte cast keeps only the low eight bits. For
    /// example, 0x0F766E gives red 0x0F, green 0x76 and blue 0x6E at full alpha.
    /// </summary>
    private void AddBrush(string key, uint rgb) =>
        Resources[key] = new SolidColorBrush(Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    public IXamlType GetXamlType(Type type) => controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controlsMetadata.GetXmlnsDefinitions();
}
