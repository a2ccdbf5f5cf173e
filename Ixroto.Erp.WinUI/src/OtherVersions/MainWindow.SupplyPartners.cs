// Members of MainWindow.SupplyPartners.cs written against another version of the program (other client APIs,
// types or UI helpers). Nothing in the build calls them; this file
// is kept for reference and is excluded from the build.
using Ixroto.Application.Suppliers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds and shows the catalog-offer form. A native probe runs first; if it throws, the
    /// exception goes to the output and no dialog opens. Input is checked only after the dialog
    /// closes. Valid input is sent as a create or update request, the catalog is reloaded, and a
    /// message is shown.
    /// </summary>
    private async Task ShowSupplierOfferDialogAsync(SupplierCatalogOfferDto? existing)
    {
        try
        {
            await this.ProbeNativeAssemblyAsync(nameof(ShowSupplierOfferDialogAsync), [nameof(IxrotoErpUi)]);
        }
        catch (Exception ex)
        {
            ShowOutput($"Native-проба catalog-offer:{ex.GetType().Name}", ex.ToString());
            return;
        }

        var isEdit = existing != null;
        var dialog = new ContentDialog
        {
            Title = isEdit ? "Позиция каталога" : "Новая позиция каталога",
            PrimaryButtonText = isEdit ? "Сохранить" : "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootPanel.XamlRoot
        };

        var nameText = new TextBlock
        {
            Text = "Название",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        };
        var nameBox = new TextBox
        {
            PlaceholderText = "Например, Парацетамол 500 мг",
            MaxLength = 300,
            Text = existing?.Name ?? string.Empty
        };

        NumberBox priceBox = new()
        {
            Header = "Цена за единицу (TJS)",
            Minimum = 0,
            Maximum = 99999999,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            Value = existing != null ? decimal.ToDouble(existing.UnitPrice) : 0
        };

        // NaN is the NumberBox empty value, so an offer without a pack size shows an empty field.
        NumberBox packBox = new()
        {
            Header = "Упаковка (шт, необязательно)",
            Minimum = 0,
            Maximum = 100000,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            Value = existing?.PackSize is { } pack ? pack : double.NaN
        };

        NumberBox moqBox = new()
        {
            Header = "Мин. заказ (шт, необязательно)",
            Minimum = 0,
            Maximum = 99999999,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            Value = existing?.Moq is { } moq ? decimal.ToDouble(moq) : double.NaN
        };

        var barcodeLabel = new TextBlock
        {
            Text = "Штрих-код (необязательно)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        };
        var barcodeBox = new TextBox { PlaceholderText = "Например, 4810123456789", MaxLength = 64, Text = existing?.Barcode ?? string.Empty };

        var manufacturerLabel = new TextBlock
        {
            Text = "Производитель (необязательно)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        };
        var manufacturerBox = new TextBox { MaxLength = 300, Text = existing?.Manufacturer ?? string.Empty };

        var descriptionLabel = new TextBlock
        {
            Text = "Описание (необязательно)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        };
        var descriptionBox = new TextBox { MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Text = existing?.Description ?? string.Empty };

        TextBlock error = new()
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        ScrollViewer scroll = new()
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    nameText, nameBox,
                    priceBox,
                    packBox,
                    moqBox,
                    barcodeLabel, barcodeBox,
                    manufacturerLabel, manufacturerBox,
                    descriptionLabel, descriptionBox,
                    error
                }
            },
            Width = 360
        };
        dialog.Content = scroll;

        // A failure while showing the dialog is reported to the output and ends the method instead
        // of propagating.
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowOutput($"UI dialog catalog-offer:{ex.GetType().Name}", ex.ToString());
            return;
        }

        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        string name = nameBox.Text.Trim();
        if (name.Length == 0)
        {
            error.Text = "Укажите название позиции.";
            error.Visibility = Visibility.Visible;
            // Launch opens a fresh dialog built from the same existing value, so the fields show
            // the stored values again (empty for a new offer) rather than what the user typed.
            Launch(() => ShowSupplierOfferDialogAsync(existing));
            return;
        }

        // An empty price box (NaN) counts as 0, and any value below zero that gets this far is
        // rejected the same way as a missing name.
        decimal price = double.IsNaN(priceBox.Value) ? 0m : (decimal)priceBox.Value;
        if (price < 0m)
        {
            error.Text = "Цена не может быть отрицательной.";
            error.Visibility = Visibility.Visible;
            Launch(() => ShowSupplierOfferDialogAsync(existing));
            return;
        }

        // The cast to int truncates, so 12.7 becomes a pack of 12; MOQ keeps its fraction, so 2.5
        // stays 2.5. An empty box gives null for either field.
        int? pack = double.IsNaN(packBox.Value) ? null : (int)packBox.Value;
        decimal? moq = double.IsNaN(moqBox.Value) ? null : (decimal)moqBox.Value;

        // Only the name is trimmed; manufacturer, barcode and description are sent as typed.
        SupplierCatalogOfferRequest request = new(name, price, pack, moq, manufacturerBox.Text, barcodeBox.Text, descriptionBox.Text);
        try
        {
            // An existing offer is updated by its Id; otherwise a new one is created. A failure
            // stops the method before the reload.
            if (existing != null)
            {
                await supplyGateway.UpdateCatalogOfferAsync(existing.Id, request);
            }
            else
            {
                await supplyGateway.CreateCatalogOfferAsync(request);
            }
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить позицию каталога: {ex.Message}");
            return;
        }

        await LoadSupplierCatalogAsync();
        ShowAction(isEdit ? "Позиция каталога обновлена" : "Позиция добавлена в каталог");
    }

    private async Task DeleteSupplierOfferWithConfirmAsync(SupplierCatalogOfferDto offer, Button deleteButton)
    {
        // The button stays disabled during the request so repeated clicks cannot start overlapping
        // calls; finally enables it again on both success and failure.
        deleteButton.IsEnabled = false;
        try
        {
            await supplyGateway.DeleteCatalogOfferAsync(offer.Id);
            await LoadSupplierCatalogAsync();
            ShowAction($"Позиция «{offer.Name}» скрыта из каталога");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось скрыть позицию: {ex.Message}");
        }
        finally
        {
            deleteButton.IsEnabled = true;
        }
    }
}
