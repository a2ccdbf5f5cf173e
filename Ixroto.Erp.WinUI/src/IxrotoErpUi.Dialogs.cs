using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// Form rows for dialogs built in code: a caption over a control, stacked in a StackPanel.
/// </summary>
internal static partial class IxrotoErpUi
{
    /// <summary>
    /// A new dialog form whose first row is label over a new control of type T.
    /// </summary>
    public static StackPanel DialogField<T>(string label, out T control, string? placeholder = null)
        where T : Control, new()
    {
        var form = new StackPanel { Spacing = 10, MinWidth = 360 };
        AddRow(form, label, out _, out control, placeholder);
        return form;
    }

    /// <summary>
    /// Adds label over a new control of type T to the form and returns the row, so the caller can
    /// hide both together. The placeholder applies to a text box or a combo box.
    /// </summary>
    public static FrameworkElement AddRow<T>(Panel form, string label, out TextBlock caption, out T control, string? placeholder = null)
        where T : Control, new()
    {
        caption = new TextBlock
        {
            Text = label,
            FontSize = Caption,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush"),
        };
        control = new T { HorizontalAlignment = HorizontalAlignment.Stretch };
        switch (control)
        {
            case TextBox textBox when placeholder is not null:
                textBox.PlaceholderText = placeholder;
                break;
            case ComboBox comboBox when placeholder is not null:
                comboBox.PlaceholderText = placeholder;
                break;
        }

        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(caption);
        row.Children.Add(control);
        form.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Shows the error with one close button and waits until it is closed.
    /// </summary>
    public static async Task ErrorDialog(XamlRoot xamlRoot, string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Res("IxrotoDangerBrush") },
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot,
        };
        await dialog.ShowAsync();
    }
}
