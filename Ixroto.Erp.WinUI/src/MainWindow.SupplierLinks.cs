/*
 * Builds and fills two supplier screens of the main window. The first lists the pharmacies linked
 * to this account through supplyGateway, with a way to enter an invite code and a disconnect
 * button on each link. The second uses syncClient to show supplier links grouped by store and the
 * delivery orders offered to them. Each Build method creates its controls and stores the status
 * text and card panel in fields. The matching Load method needs those fields, so the section must
 * be built before it loads. A Load method sets a busy flag, fetches the list into a field, then
 * calls a Render method that clears the panel and rebuilds it from that list.
 */
#nullable enable
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Application.Suppliers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Creates the partner-pharmacy section and assigns supplierPartnersStatus and
    /// supplierPartnersPanel, which LoadSupplierOwnLinksAsync and RenderSupplierOwnLinks depend on;
    /// until this runs, both of those return without doing anything.
    /// </summary>
    private FrameworkElement BuildSupplierPartnersSection()
    {
        var stack = new StackPanel { Spacing = 12 };

        // Two-column header: the star column lets the title and hint wrap in the remaining width,
        // while the auto column keeps the redeem button at its natural size on the right.
        var action = new Grid { ColumnSpacing = 12 };
        action.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        action.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textPanel = new StackPanel { Spacing = 4 };
        textPanel.Children.Add(new TextBlock
        {
            Text = "Аптеки-партнёры",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = "Подключение к аптеке возможно только по её коду приглашения — попросите код у владельца или менеджера аптеки.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        action.Children.Add(textPanel);
        var redeemButton = IxrotoErpUi.PrimaryButton("Ввести код приглашения");
        redeemButton.VerticalAlignment = VerticalAlignment.Center;
        // The handler drops the returned task, so the click returns at once while the invite
        // dialog runs.
        redeemButton.Click += (_, _) => ShowRedeemInviteDialogAsync();
        Grid.SetColumn(redeemButton, 1);
        action.Children.Add(redeemButton);
        stack.Children.Add(IxrotoErpUi.Card(action, padding: 18));

        // Starts with the loading text so the section is not blank before the first fetch
        // finishes.
        supplierPartnersStatus = new TextBlock
        {
            Text = "Загружаем аптеки-партнёры…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        };
        supplierPartnersPanel = new StackPanel { Spacing = 10 };
        stack.Children.Add(supplierPartnersStatus);
        stack.Children.Add(supplierPartnersPanel);

        // The whole section sits in a scroll wrapper, so a long list of link cards can scroll.
        return IxrotoErpUi.WrapScroll(stack);
    }

    /// <summary>
    /// Loads this supplier's own links and renders them. It returns quietly if there is no gateway,
    /// the controls are not built yet, or a load is already running, so repeated clicks never start
    /// overlapping fetches.
    /// </summary>
    private async Task LoadSupplierOwnLinksAsync()
    {
        if (supplyGateway is null || supplierLinksLoading || supplierPartnersStatus is null || supplierPartnersPanel is null)
            return;
        supplierLinksLoading = true;
        supplierPartnersStatus.Visibility = Visibility.Visible;
        supplierPartnersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        supplierPartnersStatus.Text = "Загружаем аптеки-партнёры…";
        try
        {
            // The list is stored in a field before rendering, so RenderSupplierOwnLinks can also
            // be called later without fetching again.
            supplierOwnLinks = await supplyGateway.ListLinksAsync(CancellationToken.None);
            RenderSupplierOwnLinks();
        }
        catch (Exception exception)
        {
            // On failure the panel is not cleared, so any cards from an earlier successful load
            // stay under the red error text.
            supplierPartnersStatus.Visibility = Visibility.Visible;
            supplierPartnersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            supplierPartnersStatus.Text = "Не удалось загрузить партнёров: " + exception.Message;
        }
        finally
        {
            // Cleared in finally so that a failed fetch does not leave later loads blocked for
            // good.
            supplierLinksLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds the card list from supplierOwnLinks. An empty list shows a hint in the status line;
    /// otherwise the status line is collapsed and the cards appear newest first by CreatedAtUtc.
    /// </summary>
    private void RenderSupplierOwnLinks()
    {
        if (supplierPartnersPanel is null || supplierPartnersStatus is null) return;
        supplierPartnersPanel.Children.Clear();
        if (supplierOwnLinks.Count == 0)
        {
            supplierPartnersStatus.Visibility = Visibility.Visible;
            supplierPartnersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            supplierPartnersStatus.Text = "Партнёров пока нет. Введите код приглашения от аптеки, чтобы подключиться.";
            return;
        }
        supplierPartnersStatus.Visibility = Visibility.Collapsed;
        foreach (var link in supplierOwnLinks.OrderByDescending(l => l.CreatedAtUtc))
            supplierPartnersPanel.Children.Add(BuildSupplierOwnLinkCard(link));
    }

    /// <summary>
    /// Makes one card per link: the pharmacy name with a status badge, a muted line of details, and
    /// a disconnect button unless the link is already revoked.
    /// </summary>
    private Border BuildSupplierOwnLinkCard(SupplierLinkDto link)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 3 };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        nameRow.Children.Add(new TextBlock
        {
            Text = link.PharmacyName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        nameRow.Children.Add(IxrotoErpUi.MakeBadge(SupplierLinkStatusLabel(link.Status), SupplierLinkStatusBrushKey(link.Status)));
        info.Children.Add(nameRow);
        // The details line always begins with the business name; city, activation date and
        // revocation date are added only when present, and the parts are joined with " · ". For
        // example, a link with a blank City and no dates shows only the business name, while one
        // with City "B" and no dates shows "A · B".
        var meta = new List<string> { link.BusinessName };
        if (!string.IsNullOrWhiteSpace(link.City)) meta.Add(link.City!);
        // UTC timestamps are turned into local time before formatting as day.month.year, so the
        // shown date follows the machine's time zone.
        if (link.ActivatedAtUtc is { } activated) meta.Add($"подключена {activated.ToLocalTime():dd.MM.yyyy}");
        if (link.RevokedAtUtc is { } revoked) meta.Add($"отозвана {revoked.ToLocalTime():dd.MM.yyyy}");
        info.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(info);

        // This is an exact, case-sensitive string comparison, so any Status value other than
        // "revoked" still gets the disconnect button.
        if (link.Status != "revoked")
        {
            var revokeButton = new Button { Content = "Отключиться", Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
            // The lambda captures both this link and its button, which lets the handler act on the
            // right record and use the button that was clicked.
            revokeButton.Click += (_, _) => RevokeOwnLinkWithConfirmAsync(link, revokeButton);
            Grid.SetColumn(revokeButton, 1);
            grid.Children.Add(revokeButton);
        }
        return IxrotoErpUi.Card(grid, padding: 14);
    }

    /// <summary>
    /// Builds the pharmacy-side suppliers screen: an action row, the links list, and the delivery
    /// orders list. These form the partners view, which is layered in one Grid with the marketplace
    /// view.
    /// </summary>
    private FrameworkElement BuildSuppliersSection()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(IxrotoErpUi.GradientHeader("Поставщики-партнёры", "Пригласите поставщика кодом — он введёт его в своём приложении IXROTO ERP и сможет предлагать вам поставки."));
        var action = new Grid { ColumnSpacing = 12 };
        action.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        action.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        action.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        action.Children.Add(IxrotoErpUi.IconChip("\uE716", "IxrotoAccentTeal", 40));
        var actionText = new TextBlock
        {
            Text = "Поставщики-партнёры",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actionText, 1);
        action.Children.Add(actionText);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var marketButton = IxrotoErpUi.PrimaryButton("Поставщики IXROTO");
        marketButton.Click += (_, _) => ShowMarketplaceViewAsync();
        buttons.Children.Add(marketButton);
        var inviteButton = IxrotoErpUi.SoftButton("Пригласить поставщика");
        // After the invite dialog closes, the panel is reloaded so a newly created link shows up
        // without a manual refresh.
        inviteButton.Click += async (_, _) =>
        {
            // When erpChain is null, the dialog gets an empty store list instead of a null.
            await OpenSupplierInviteDialogAsync(erpChain?.Stores.Select(s => (s.StoreId, s.Name)) ?? Enumerable.Empty<(Guid, string)>());
            await LoadSuppliersPanelAsync();
        };
        buttons.Children.Add(inviteButton);
        Grid.SetColumn(buttons, 2);
        action.Children.Add(buttons);
        stack.Children.Add(action);

        supplierLinksStatus = new TextBlock
        {
            Text = "Загружаем связи с поставщиками…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        supplierLinksPanel = new StackPanel { Spacing = 10 };
        stack.Children.Add(supplierLinksStatus);
        stack.Children.Add(supplierLinksPanel);

        // This header uses the same auto/star/auto layout as the action row above: icon, wrapping
        // text, then the refresh button.
        var orderHeader = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 8, 0, 0) };
        orderHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        orderHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        orderHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        orderHeader.Children.Add(IxrotoErpUi.IconChip("\uE7B8", "IxrotoAccentEmerald", 40));
        var orderTextPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        orderTextPanel.Children.Add(new TextBlock
        {
            Text = "Поставки от поставщиков",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });
        orderTextPanel.Children.Add(new TextBlock
        {
            Text = "Принятая поставка сразу зачисляется на остатки: создаются приходная накладная и задолженность перед поставщиком.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(orderTextPanel, 1);
        orderHeader.Children.Add(orderTextPanel);
        var refreshOrdersButton = IxrotoErpUi.SoftButton("Обновить");
        refreshOrdersButton.VerticalAlignment = VerticalAlignment.Center;
        // Refresh reloads both links and orders, because LoadSuppliersPanelAsync fetches both.
        refreshOrdersButton.Click += (_, _) => LoadSuppliersPanelAsync();
        Grid.SetColumn(refreshOrdersButton, 2);
        orderHeader.Children.Add(refreshOrdersButton);
        stack.Children.Add(orderHeader);
        supplierOrdersStatus = new TextBlock
        {
            Text = "Загружаем поставки…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        supplierOrdersPanel = new StackPanel { Spacing = 10 };
        stack.Children.Add(supplierOrdersStatus);
        stack.Children.Add(supplierOrdersPanel);

        suppliersPartnersView = IxrotoErpUi.WrapScroll(stack);
        suppliersMarketplaceView = BuildMarketplaceView();
        suppliersMarketplaceView.Visibility = Visibility.Collapsed;
        // Both views sit in the same Grid cell, and only their Visibility decides which one shows.
        // The marketplace view starts collapsed, so the partners view is what appears first.
        var wrapper = new Grid();
        wrapper.Children.Add(suppliersPartnersView);
        wrapper.Children.Add(suppliersMarketplaceView);
        return wrapper;
    }

    /// <summary>
    /// Loads supplier links and then delivery orders through syncClient. It returns early if a load
    /// is running or the controls are not built yet. A user without CanManageSuppliers gets a
    /// warning instead, and in that case the busy flag is never set.
    /// </summary>
    private async Task LoadSuppliersPanelAsync()
    {
        if (supplierPanelLoading || supplierLinksStatus is null || supplierOrdersStatus is null) return;
        if (!CanManageSuppliers)
        {
            supplierLinksStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            supplierLinksStatus.Text = "Раздел доступен владельцу, администратору и менеджеру.";
            return;
        }
        supplierPanelLoading = true;
        supplierLinksStatus.Visibility = Visibility.Visible;
        supplierLinksStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        supplierLinksStatus.Text = "Загружаем связи с поставщиками…";
        supplierOrdersStatus.Visibility = Visibility.Visible;
        supplierOrdersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        supplierOrdersStatus.Text = "Загружаем поставки…";
        try
        {
            // A failed sign-in returns from inside try, so finally still clears
            // supplierPanelLoading.
            if (!await EnsureErpAuthAsync())
            {
                supplierLinksStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                supplierLinksStatus.Text = "Нужен вход на сервер, чтобы показать поставщиков.";
                return;
            }
            // Links are fetched and rendered before orders. If the links request throws, orders
            // are not requested, and the error appears only in the links status line.
            supplierLinks = await syncClient.ListSupplierLinksAsync(CancellationToken.None);
            RenderSupplierLinks();
            distributionOrders = await syncClient.ListDistributionOrdersAsync(100, 0, CancellationToken.None);
            RenderDistributionOrders();
        }
        catch (Exception exception)
        {
            supplierLinksStatus.Visibility = Visibility.Visible;
            supplierLinksStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            supplierLinksStatus.Text = "Не удалось загрузить поставщиков: " + exception.Message;
        }
        finally
        {
            supplierPanelLoading = false;
        }
    }

    /// <summary>
    /// Puts the offered-order count in the Suppliers navigation label. For example, 3 gives
    /// "Поставщики (3)", while 0 or less gives the bare label; if that nav entry is not registered,
    /// nothing happens.
    /// </summary>
    private void UpdateSupplierOrdersBadge(int offeredCount)
    {
        if (navLabels.TryGetValue(ErpNav.Suppliers, out var label))
            label.Text = offeredCount > 0 ? $"Поставщики ({offeredCount})" : "Поставщики";
    }

    /// <summary>
    /// Rebuilds the links panel with one card per store, each holding that store's link rows newest
    /// first.
    /// </summary>
    private void RenderSupplierLinks()
    {
        if (supplierLinksPanel is null || supplierLinksStatus is null) return;
        supplierLinksPanel.Children.Clear();
        if (supplierLinks.Count == 0)
        {
            supplierLinksStatus.Visibility = Visibility.Visible;
            supplierLinksStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            supplierLinksStatus.Text = "Связей с поставщиками пока нет. Нажмите «Пригласить поставщика», чтобы создать код приглашения.";
            return;
        }
        supplierLinksStatus.Visibility = Visibility.Collapsed;
        // Groups on the (StoreId, StoreName) pair, so two stores with the same name but different
        // ids get separate cards. Groups are sorted by name using the current culture, ignoring
        // case.
        foreach (var group in supplierLinks.GroupBy(l => (l.StoreId, l.StoreName)).OrderBy(g => g.Key.StoreName, StringComparer.CurrentCultureIgnoreCase))
        {
            var panel = new StackPanel { Spacing = 10 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            header.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(IxrotoErpUi.IconChip("\uE719", "IxrotoAccentTeal", 40));
            header.Children.Add(new TextBlock
            {
                Text = group.Key.StoreName,
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The badge counts the links in this group only, not across all stores.
            header.Children.Add(IxrotoErpUi.MakeBadge($"Связей: {group.Count()}", "IxrotoMutedTextBrush"));
            panel.Children.Add(header);
            foreach (var link in group.OrderByDescending(l => l.CreatedAtUtc))
                panel.Children.Add(BuildSupplierLinkRow(link));
            supplierLinksPanel.Children.Add(IxrotoErpUi.WrapCard(panel));
        }
    }
}
