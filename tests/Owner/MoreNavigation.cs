using System.Net.Http.Headers;
using System.Net.Http.Json;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.More;
using Stub = Ixroto.Stubs.CentralServer;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;

namespace Ixroto.Tests.Owner;

/// <summary>How the tests of the More tab reach its pages, and the receipts their figures come from.</summary>
public static class MoreNavigation
{
    /// <summary>The business's owner signs in on a new phone.</summary>
    public static OwnerPhone OwnerPhoneOf(this CentralServerFixture server, TestBusiness business)
    {
        var phone = OwnerPhone.Start(server);
        phone.SignIn(business.OwnerEmail, business.OwnerPassword);
        return phone;
    }

    /// <summary>Opens the More tab and taps its row with this title; waits for the page it opens.</summary>
    public static TPage OpenFromMore<TPage>(this OwnerPhone phone, string title) where TPage : Page
    {
        phone.ChooseTab("Ещё");
        phone.Wait(() => phone.Host.CurrentPage is MorePage, "the More tab");
        phone.TapRow(title);
        return phone.WaitFor<TPage>();
    }

    public static TPage WaitFor<TPage>(this OwnerPhone phone, Func<TPage, bool>? ready = null) where TPage : Page
    {
        phone.Wait(() => phone.Host.CurrentPage is TPage page && (ready?.Invoke(page) ?? true), typeof(TPage).Name);
        return (TPage)phone.Page;
    }

    /// <summary>Waits until the current page shows this text.</summary>
    public static void WaitForText(this OwnerPhone phone, string text) =>
        Assert.True(phone.Host.RunUntil(() => phone.Texts.Contains(text)), $"Timed out waiting for '{text}'; the page shows: {string.Join(" | ", phone.Texts)}");

    /// <summary>Taps the first row of the current page that shows <paramref name="title"/>.</summary>
    public static void TapRow(this OwnerPhone phone, string title)
    {
        ListRow? row = null;
        phone.Wait(() => (row = Screen.All(phone.Page).OfType<ListRow>().FirstOrDefault(r => Screen.Texts(r).Contains(title))) is not null,
            $"the row '{title}'");
        Screen.Tap(row!);
    }

    /// <summary>Presses the button of the current page with this text once it shows.</summary>
    public static void Press(this OwnerPhone phone, string text)
    {
        Button? button = null;
        phone.Wait(() => (button = Screen.All(phone.Page).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsEnabled)) is not null,
            $"the button '{text}'");
        Screen.Click(button!);
    }

    /// <summary>The owner shell the app shows, to go to one of its routes.</summary>
    public static Shell Shell(this OwnerPhone phone) => Assert.IsType<OwnerShell>(phone.Root);

    /// <summary>Pulls the current page's list down, as a finger does to reload it from the server.</summary>
    public static void PullToRefresh(this OwnerPhone phone) => Screen.Find<RefreshView>(phone.Page).IsRefreshing = true;

    /// <summary>A cashier's phone posts these receipts through the mobile sale route, signed in at the business's store.</summary>
    public static void PostSales(this CentralServerFixture server, TestBusiness business, params Stub.MobileSaleRequest[] sales) => OwnerPhone.Await(async () =>
    {
        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        using var login = await http.PostAsJsonAsync("/api/mobile/auth/login", new Stub.MobileLoginRequest(
            business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "tests", "tests", null));
        var token = (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Stub.MobileLoginResult>(ApiClient.JsonOptions))!.AccessToken;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var posted = await http.PostAsJsonAsync("/api/mobile/pos/sales", new Stub.MobileSaleBatchRequest(business.StoreId, [.. sales]));
        posted.EnsureSuccessStatusCode();
        return true;
    });

    /// <summary>A receipt of the business's store, paid in full after the discount.</summary>
    public static Stub.MobileSaleRequest Receipt(TestBusiness business, DateTimeOffset at, Stub.MobileSaleLine[] lines, decimal discount = 0m)
    {
        var total = lines.Sum(l => l.Amount) - discount;
        return new Stub.MobileSaleRequest(Guid.NewGuid(), business.StoreId, at, [.. lines], total, null, Math.Max(0, total), total < 0 ? "Refund" : "Cash", discount);
    }

    public static Stub.MobileSaleLine Sold(Guid product, string name, decimal quantity, decimal price, bool returned = false) =>
        new(product, name, "уп", quantity, price, quantity, returned ? "Return" : "Sale");
}
