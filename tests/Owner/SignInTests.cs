using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Auth;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The owner app's account jobs, each through its pages' own handlers as the phone's start joins
/// them: sign-in, registration, the ERP-only gate and log-out.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class SignInTests(CentralServerFixture server)
{
    /// <summary>
    /// Pages other than the owner shell sit inside a NavigationPage; the test checks its root page.
    /// </summary>
    private static Page RootPageOf(Page? root) => Assert.IsType<NavigationPage>(root).RootPage;

    [Fact]
    public void Owner_signs_in_to_the_owner_shell_and_a_cashier_to_the_till()
    {
        var business = TestBusiness.Register(server);
        var ownerId = server.State.FindAccount(business.OwnerEmail)!.Id;
        using (var phone = OwnerPhone.Start(server))
        {
            phone.SignIn(business.OwnerEmail, business.OwnerPassword);
            Assert.IsType<OwnerShell>(phone.Root);
            // Business and user come back from the token's payload as the app decodes it.
            Assert.Equal((ownerId, business.Id, business.StoreId, UserRole.Owner), (phone.Session.UserId, phone.Session.BusinessId, phone.Session.StoreId, phone.Session.Role));
        }

        using (var phone = OwnerPhone.Start(server))
        {
            // The cashier signs in with the temporary password issued at registration and lands on
            // the till.
            phone.SignIn(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword);
            Assert.IsType<PosPage>(RootPageOf(phone.Root));
            Assert.Equal(("pos", UserRole.Cashier), (phone.Session.LastMode, phone.Session.Role));
        }
    }

    [Fact]
    public void Wrong_password_is_refused_on_the_login_page()
    {
        var business = TestBusiness.Register(server);
        using var phone = OwnerPhone.Start(server);
        phone.SignIn(business.OwnerEmail, "not-the-password");

        Assert.IsType<LoginPage>(RootPageOf(phone.Root));
        Assert.Contains("Неверный логин или пароль.", phone.Texts);
        // A refused sign-in leaves no token behind.
        Assert.True(string.IsNullOrEmpty(phone.Session.AccessToken));
    }

    [Fact]
    public void Login_used_at_two_stores_asks_for_the_store_then_signs_in_there()
    {
        var business = TestBusiness.Register(server);
        var second = OwnerPhone.Await(() => server.NewStoreAsync(business.Owner));
        var login = "kassa-" + Guid.NewGuid().ToString("N")[..6];
        // The same login at both stores leaves the login alone ambiguous.
        foreach (var storeId in new[] { business.StoreId, second.Id })
            OwnerPhone.Await(() => business.Owner.CreateUserAsync(new CreateStoreUserRequest(storeId, login, "Kassa", "kassa-1", UserRole.Cashier), default));

        using var phone = OwnerPhone.Start(server);
        phone.SignIn(login, "kassa-1");
        // The app stays on the login page and asks for the store.
        var page = Assert.IsType<LoginPage>(phone.Page);
        Assert.Contains("У этого логина несколько аптек — укажите Store ID из регистрации.", phone.Texts);

        var storeEntry = Screen.Entry(page, "Store ID");
        // The Store ID entry must be visible now, after the ambiguous sign-in.
        Assert.True(Screen.IsShown(storeEntry));
        storeEntry.Text = second.Id.ToString();
        // The same credentials, now with a Store ID, sign in to the second store.
        phone.SignIn(login, "kassa-1");

        Assert.IsType<PosPage>(RootPageOf(phone.Root));
        Assert.Equal(second.Id, phone.Session.StoreId);
    }

    [Fact]
    public void Registering_a_business_shows_its_credentials_and_signs_the_owner_in()
    {
        // A fresh email per run, since accounts live on the shared server.
        var email = $"new-{Guid.NewGuid():N}@mail.test";
        using var phone = OwnerPhone.Start(server);
        Screen.Click(Screen.Button(phone.Page, "Создать бизнес-аккаунт — 3 месяца бесплатно"));
        phone.Wait(() => phone.Host.CurrentPage is RegisterPage, "the registration page");
        var page = phone.Page;
        Screen.Entry(page, "Название бизнеса").Text = "Apteka Navruz";
        Screen.Entry(page, "Имя владельца").Text = "Farrukh";
        Screen.Click(Screen.Button(page, "Далее"));
        Screen.Entry(page, "Email").Text = email;
        Screen.Entry(page, "Пароль").Text = "navruz-1";
        Screen.Entry(page, "Повторите пароль").Text = "navruz-1";
        Screen.Click(Screen.Button(page, "Далее"));
        // The only checkbox, on the last step, must be ticked before the account can be created.
        Screen.Find<CheckBox>(page).IsChecked = true;
        Screen.Click(Screen.Button(page, "Создать аккаунт"));
        phone.Wait(() => phone.Host.CurrentPage is RegisterResultPage, "the created credentials");

        // The administrator and cashier shown are the store's accounts, with the passwords shown.
        var owner = server.State.FindAccount(email)!;
        // Accounts with an empty StoreId are left out; the two that remain are the store's.
        var staff = server.State.Accounts.Values.Where(a => a.BusinessId == owner.BusinessId && a.StoreId != Guid.Empty).ToList();
        Assert.Equal(2, staff.Count);
        var shown = phone.Texts;
        foreach (var account in staff)
        {
            // Each password is read two texts after its user name, so this depends on the order of
            // the result page.
            var password = shown[shown.IndexOf(account.UserName) + 2];
            Assert.True(account.CheckPassword(password), $"{account.UserName} does not sign in with the password shown");
        }

        Screen.Click(Screen.Button(phone.Page, "Войти как владелец"));
        phone.Wait(() => phone.Root is OwnerShell, "the owner shell");
        Assert.Equal("Apteka Navruz", phone.Session.BusinessName);
    }

    [Fact]
    public void ERP_only_user_gets_the_use_ERP_gate_whose_download_is_missing_and_can_log_out()
    {
        var business = TestBusiness.Register(server);
        var login = "erp-" + Guid.NewGuid().ToString("N")[..6];
        OwnerPhone.Await(() => business.Owner.CreateUserAsync(new CreateStoreUserRequest(business.StoreId, login, "Driver", "erp-pass", UserRole.ErpOnly), default));

        using var phone = OwnerPhone.Start(server);
        phone.SignIn(login, "erp-pass");
        var gate = Assert.IsType<UseErpAppPage>(RootPageOf(phone.Root));

        Screen.Click(Screen.Button(gate, "Скачать IXROTO ERP"));
        phone.Wait(() => EssentialsStandIns.LastOpened is not null, "the browser to be opened");
        // The link is built from the server's base address, which must end in a slash.
        Assert.Equal(server.BaseAddress + "api/downloads/client/IXROTO-ERP-Android.apk", EssentialsStandIns.LastOpened!.ToString());
        // The file is not on the server: the answer is 404, and its body names the missing apk.
        var download = OwnerPhone.Await(() => new HttpClient().GetAsync(EssentialsStandIns.LastOpened));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, download.StatusCode);
        Assert.Contains("IXROTO-ERP-Android.apk", OwnerPhone.Await(() => download.Content.ReadAsStringAsync()));

        Screen.Click(Screen.Button(gate, "Выйти из аккаунта"));
        phone.Wait(() => phone.Host.CurrentPage is LoginPage, "the login page");
        // Log-out leaves the token null, not empty.
        Assert.Null(phone.Session.AccessToken);
    }

    [Fact]
    public void Log_out_clears_the_session_and_the_next_start_opens_the_login_page()
    {
        var business = TestBusiness.Register(server);
        // Restart replaces phone, so a using declaration cannot hold it; finally disposes
        // whichever instance is current.
        var phone = OwnerPhone.Start(server);
        try
        {
            phone.SignIn(business.OwnerEmail, business.OwnerPassword);
            // Signed in, the app starts again into the owner shell.
            phone = phone.Restart(server);
            Assert.IsType<OwnerShell>(phone.Root);

            phone.ChooseTab("Ещё");
            phone.Wait(() => phone.Host.CurrentPage is MorePage, "the More tab");
            Screen.Tap(Screen.Find<ListRow>(phone.Page, row => Screen.Texts(row).Contains("Выйти")));
            phone.Wait(() => phone.Host.CurrentPage is LoginPage, "the login page");
            Assert.Null(phone.Session.AccessToken);

            // With the session cleared, a new start opens the login page.
            phone = phone.Restart(server);
            Assert.IsType<LoginPage>(RootPageOf(phone.Root));
        }
        finally
        {
            phone.Dispose();
        }
    }
}
