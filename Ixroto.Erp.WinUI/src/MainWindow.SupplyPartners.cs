/*
 * Builds the supplier-side screens of the main window: a catalog of the supplier's offers, and a
 * supply-orders section with a collapsible draft card for composing an order to a linked pharmacy.
 * RenderSupplierCatalog rebuilds the catalog panel from the supplierOffers field, creating one
 * bordered row per offer through BuildSupplierOfferRow, whose buttons open the edit dialog or hide
 * the offer. BuildSupplierOrdersSection creates the header, the draft cards and the status and
 * panel fields that other code fills. It must run before ToggleSupplierDraftAsync, which returns
 * early while the card fields are null.
 */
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
    /// Rebuilds the list from scratch on every call, so it can run after any reload without leaving
    /// stale rows.
    /// </summary>
    private void RenderSupplierCatalog()
    {
        // Both controls are created elsewhere; until they exist there is nothing to render into,
        // so the call does nothing.
        if (supplierCatalogPanel == null || supplierCatalogStatus == null)
        {
            return;
        }

        // Clearing comes before the empty check so that removing the last offer also removes its
        // old row.
        supplierCatalogPanel.Children.Clear();
        // An empty catalog shows a muted hint that points at the add-position button, in place of
        // rows.
        if (supplierOffers.Count == 0)
        {
            supplierCatalogStatus.Visibility = Visibility.Visible;
            supplierCatalogStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            supplierCatalogStatus.Text = "Каталог пуст. Добавьте первую позицию кнопкой «＋ Позиция».";
            return;
        }

        supplierCatalogStatus.Visibility = Visibility.Collapsed;
        // Active offers sort first, because true orders above false when descending; ties then
        // sort by name in the current culture, ignoring case. For example, active "b", hidden "A"
        // and active "a" come out as "a", "b", "A".
        var ordered = supplierOffers.OrderByDescending(o => o.IsActive).ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var offer in ordered)
        {
            supplierCatalogPanel.Children.Add(BuildSupplierOfferRow(offer));
        }
    }

    /// <summary>
    /// Lays one offer out in four columns: a stretching name and details column, then auto-sized
    /// price, edit button and, for active offers only, a hide button.
    /// </summary>
    private Border BuildSupplierOfferRow(SupplierCatalogOfferDto offer)
    {
        // Hidden offers are dimmed to 55% opacity rather than left out, so they can still be
        // edited.
        Grid row = new()
        {
            ColumnSpacing = 10,
            Opacity = offer.IsActive ? 1 : 0.55
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mid = new StackPanel { Spacing = 3 };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        nameRow.Children.Add(new TextBlock
        {
            Text = offer.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // Inactive offers also get a muted badge next to the name.
        if (!offer.IsActive)
        {
            nameRow.Children.Add(IxrotoErpUi.MakeBadge("Скрыта", "IxrotoMutedTextBrush"));
        }

        mid.Children.Add(nameRow);
        // Optional attributes are collected and joined with " · " into one muted line, and a part
        // is added only when it has a value. For example, barcode 123, no manufacturer and pack
        // size 10 give two parts.
        List<string> details = [];
        if (!string.IsNullOrWhiteSpace(offer.Barcode))
        {
            details.Add($"ШК {offer.Barcode}");
        }

        if (!string.IsNullOrWhiteSpace(offer.Manufacturer))
        {
            details.Add(offer.Manufacturer!);
        }

        // The "is > 0" pattern is also false for null, so zero, negative and missing values are
        // all skipped without a separate null check.
        if (offer.PackSize is > 0)
        {
            details.Add($"упаковка ×{offer.PackSize}");
        }

        if (offer.Moq is > 0m)
        {
            // The format 0.### prints at most three decimals and drops trailing zeros, so 2.500
            // shows as 2.5 and 12 as 12.
            details.Add($"Мин. заказ: {offer.Moq:0.###}");
        }

        // If no detail has a value, no second line is added and the row stays one line tall.
        if (details.Count > 0)
        {
            mid.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", details),
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        row.Children.Add(mid);

        // The price is shown with at most two decimals followed by TJS, so 14.50 becomes "14.5
        // TJS" and 3.456 becomes "3.46 TJS".
        var price = new TextBlock
        {
            Text = $"{offer.UnitPrice:0.##} TJS",
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(price, 1);
        row.Children.Add(price);

        var editButton = new Button
        {
            Content = "Изменить",
            Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The catalog is reloaded only when the dialog returns true, so cancelling leaves the list
        // as it is.
        editButton.Click += async (_, _) => { if (await OpenSupplierOfferDialogAsync(offer)) await LoadSupplierCatalogAsync(); };
        Grid.SetColumn(editButton, 2);
        row.Children.Add(editButton);

        // Only active offers get the hide button, and the button itself is passed to the handler
        // along with the offer.
        if (offer.IsActive)
        {
            var deleteButton = new Button
            {
                Content = "Скрыть",
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            deleteButton.Click += (_, _) => HideSupplierOfferAsync(offer, deleteButton);
            Grid.SetColumn(deleteButton, 3);
            row.Children.Add(deleteButton);
        }

        // The grid is wrapped in a rounded, bordered surface card, and these cards are what the
        // catalog panel stacks.
        return new Border
        {
            Child = row,
            Background = IxrotoErpUi.Res("IxrotoSurfaceBrush"),
            BorderBrush = IxrotoErpUi.Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10)
        };
    }

    /// <summary>
    /// Lays out the orders tab: a header card with title, explanation and create buttons, then the
    /// draft cards, then a status line and panel for the orders list.
    /// </summary>
    private FrameworkElement BuildSupplierOrdersSection()
    {
        StackPanel stack = new() { Spacing = 12 };

        Grid header = new() { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel titleStack = new() { Spacing = 4 };
        titleStack.Children.Add(new TextBlock
        {
            Text = "Поставки в аптеки",
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = "Заказ аптеке IXROTO — предложение, которое она примет или отклонит. «Аптека не в IXROTO» — ваш собственный журнал доставок несистемным аптекам (никого не уведомляет).",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(titleStack);

        StackPanel buttonStack = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button newOrderButton = IxrotoErpUi.PrimaryButton("＋ Заказ аптеке");
        newOrderButton.VerticalAlignment = VerticalAlignment.Center;
        newOrderButton.Click += (_, _) => ToggleSupplierDraftAsync();
        buttonStack.Children.Add(newOrderButton);

        // The pattern match is false when supplyGateway is null, so the external-order button is
        // shown only for a gateway that reports SupportsExternal.
        supplierExternalCreateButton = IxrotoErpUi.SoftButton("＋ Аптека не в IXROTO");
        supplierExternalCreateButton.VerticalAlignment = VerticalAlignment.Center;
        supplierExternalCreateButton.Click += (_, _) => ToggleExternalDraftAsync();
        supplierExternalCreateButton.Visibility = supplyGateway is { SupportsExternal: true } ? Visibility.Visible : Visibility.Collapsed;
        buttonStack.Children.Add(supplierExternalCreateButton);

        Grid.SetColumn(buttonStack, 1);
        header.Children.Add(buttonStack);

        stack.Children.Add(IxrotoErpUi.Card(header, 18));

        // The order draft card starts collapsed, and the new-order button reveals it.
        stack.Children.Add(BuildSupplierDraftCard());
        stack.Children.Add(BuildExternalDraftCard());

        // The status text starts as a loading message, and these two fields are where the orders
        // list is later shown.
        supplierOrdersOwnStatus = new TextBlock { Text = "Загружаем поставки…", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        supplierOrdersOwnPanel = new StackPanel { Spacing = 10 };
        stack.Children.Add(supplierOrdersOwnStatus);
        stack.Children.Add(supplierOrdersOwnPanel);

        return IxrotoErpUi.WrapScroll(stack);
    }

    /// <summary>
    /// Creates the draft form and keeps its controls in fields, so the toggle, reset and render
    /// methods can reach them.
    /// </summary>
    private Border BuildSupplierDraftCard()
    {
        StackPanel stack = new() { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = "Новый заказ",
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });

        supplierDraftLinkCombo = new ComboBox { Header = "Аптека-получатель (активная связь)", HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(supplierDraftLinkCombo);

        // The text box itself limits the note to 500 characters.
        supplierDraftNoteBox = new TextBox { Header = "Комментарий к заказу (необязательно)", MaxLength = 500 };
        stack.Children.Add(supplierDraftNoteBox);

        StackPanel lineButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button addFromCatalog = new() { Content = "＋ Из каталога" };
        addFromCatalog.Click += (_, _) => OpenAddSupplierDraftLineDialog();
        Button addManually = new() { Content = "＋ Вручную" };
        addManually.Click += (_, _) => ShowAddLineManuallyDialogAsync();
        lineButtons.Children.Add(addFromCatalog);
        lineButtons.Children.Add(addManually);
        stack.Children.Add(lineButtons);

        supplierDraftLinesPanel = new StackPanel { Spacing = 6 };
        stack.Children.Add(supplierDraftLinesPanel);

        supplierDraftTotalText = new TextBlock { Text = "Позиции не добавлены.", FontWeight = FontWeights.SemiBold, Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush") };
        stack.Children.Add(supplierDraftTotalText);

        supplierDraftError = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stack.Children.Add(supplierDraftError);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        supplierDraftSubmitButton = new Button { Content = "Отправить заказ", Background = IxrotoErpUi.Res("IxrotoAccentBrush"), Foreground = new SolidColorBrush(Colors.White) };
        supplierDraftSubmitButton.Click += (_, _) => SubmitSupplierDraftAsync();
        Button clearButton = new() { Content = "Очистить" };
        // Reset only clears the data, the note and the error, so the lines panel is re-rendered
        // right after it.
        clearButton.Click += (_, _) => { ResetSupplierOrderDraft(); RenderSupplierDraftLines(); };
        actions.Children.Add(supplierDraftSubmitButton);
        actions.Children.Add(clearButton);
        stack.Children.Add(actions);

        supplierDraftCard = IxrotoErpUi.WrapCard(stack);
        // The card starts collapsed, and its accent border sets it apart from the other cards.
        supplierDraftCard.Visibility = Visibility.Collapsed;
        supplierDraftCard.BorderBrush = IxrotoErpUi.Res("IxrotoAccentBrush");
        return supplierDraftCard;
    }

    /// <summary>
    /// A visible card is just collapsed. Otherwise links are loaded if needed, the recipient list
    /// is filled, and the card is shown.
    /// </summary>
    private async Task ToggleSupplierDraftAsync()
    {
        if (supplierDraftCard == null || supplierDraftLinkCombo == null)
        {
            return;
        }

        // Collapsing does not reset the draft, so the lines are still there when the card is
        // reopened.
        if (supplierDraftCard.Visibility == Visibility.Visible)
        {
            supplierDraftCard.Visibility = Visibility.Collapsed;
            return;
        }

        // Links are fetched only while the cached list is empty; a non-empty list is reused
        // without a new request.
        if (supplierOwnLinks.Count == 0)
        {
            try
            {
                supplierOwnLinks = await supplyGateway.ListLinksAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // On failure the message is shown and the card stays hidden.
                ShowAction($"Не удалось загрузить связи: {ex.Message}");
                return;
            }
        }

        // Only links that SupplierLinkStatuses.IsActive accepts can receive an order.
        List<SupplierLinkDto> active = [.. supplierOwnLinks.Where(l => SupplierLinkStatuses.IsActive(l.Status))];
        // With no active link the user is pointed to the partners section to enter an invitation
        // code, and the card stays hidden.
        if (active.Count == 0)
        {
            ShowAction("Нет активных аптек-партнёров. Сначала введите код приглашения в разделе «Аптеки-партнёры».");
            return;
        }

        // The combo is rebuilt on every opening, and each item carries the link Id in Tag.
        // Selecting index 0 ensures a recipient is chosen whenever the card appears.
        supplierDraftLinkCombo.Items.Clear();
        foreach (SupplierLinkDto link in active)
        {
            supplierDraftLinkCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{link.PharmacyName} · {link.BusinessName}",
                Tag = link.Id
            });
        }

        supplierDraftLinkCombo.SelectedIndex = 0;
        // Lines are rendered before the card becomes visible, so it shows the current draft.
        RenderSupplierDraftLines();
        supplierDraftCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears the draft lines, the note and the error, but leaves the combo selection and the lines
    /// panel alone, so callers must re-render the lines.
    /// </summary>
    private void ResetSupplierOrderDraft()
    {
        supplierDraftLines.Clear();
        // The controls are checked for null because reset may run before the draft card is built.
        if (supplierDraftNoteBox != null)
        {
            supplierDraftNoteBox.Text = string.Empty;
        }

        if (supplierDraftError != null)
        {
            supplierDraftError.Visibility = Visibility.Collapsed;
        }
    }
}
