/*
 * Shows the given products by name in a modal dialog and, when the user confirms with a row
 * selected, adds a price line for that product through AddPriceLine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    #region Price lines

    private async void ShowAddPriceLineDialog(IReadOnlyList<(Guid Id, string Name)> products)
    {
        // The list holds only the names, in the same order as products, so SelectedIndex maps
        // straight back to the matching tuple.
        var list = new ListView
        {
            ItemsSource = products.Select(p => p.Name).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260
        };
        var dialog = new ContentDialog { Title = "Добавить товар в цены", Content = list, PrimaryButtonText = "Добавить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        // Pressing Add with no row selected leaves SelectedIndex at -1, so nothing is added.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
        {
            var product = products[list.SelectedIndex];
            AddPriceLine(product.Id, product.Name);
        }
    }

    #endregion
}
