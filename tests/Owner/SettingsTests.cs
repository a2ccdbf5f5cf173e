using System.Net;
using System.Net.Sockets;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Owner;

/// <summary>The settings page's jobs: the server address check and the password change.</summary>
[Collection(OwnerAppCollection.Name)]
public sealed class SettingsTests(CentralServerFixture server)
{
    /// <summary>The owner signs in and opens Settings from the More tab.</summary>
    private OwnerPhone OnSettings(TestBusiness business)
    {
        var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<SettingsPage>("Настройки");
        return phone;
    }

    [Fact]
    public void Server_address_check_tells_a_reachable_server_from_an_unreachable_one()
    {
        var business = TestBusiness.Register(server);
        using var phone = OnSettings(business);
        var page = phone.Page;
        var address = Screen.Entry(page, "Адрес сервера");
        var check = Screen.Button(page, "Проверить связь");

        address.Text = server.BaseAddress.ToString();
        Screen.Click(check);
        phone.Wait(() => phone.Texts.Contains("Сервер доступен."), "the check of the stand-in server");

        // A loopback port nobody listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port; stopping the listener right away leaves it
        // closed.
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        address.Text = closed;
        Screen.Click(check);
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Сервер недоступен", StringComparison.Ordinal)), "the check of a closed port");
    }

    [Fact]
    public void Password_change_refuses_a_wrong_current_password_and_the_new_one_signs_in()
    {
        var business = TestBusiness.Register(server);
        using (var phone = OnSettings(business))
        {
            Screen.Tap(Screen.Find<ListRow>(phone.Page, row => Screen.Texts(row).FirstOrDefault() == "Сменить пароль"));
            phone.Wait(() => phone.Page is not SettingsPage, "the password sheet");
            var sheet = phone.Page;
            Screen.Entry(sheet, "Текущий пароль").Text = "wrong-pass";
            Screen.Entry(sheet, "Новый пароль").Text = "new-pass-1";
            Screen.Entry(sheet, "Повторите новый пароль").Text = "new-pass-1";
            Screen.Click(Screen.Button(sheet, "Сменить пароль"));
            // The refusal shows on the same sheet, which stays open so the current password can be
            // corrected.
            phone.Wait(() => Screen.Texts(sheet).Contains("The current password is wrong."), "the refusal");

            Screen.Entry(sheet, "Текущий пароль").Text = business.OwnerPassword;
            Screen.Click(Screen.Button(sheet, "Сменить пароль"));
            phone.Wait(() => phone.Page is SettingsPage && phone.Texts.Contains("Password changed."), "the change");
        }

        // The first phone is disposed before this one starts, and this one starts on a new data
        // folder, so it begins at the login page.
        using (var phone = OwnerPhone.Start(server))
        {
            phone.SignIn(business.OwnerEmail, business.OwnerPassword);
            // The old password is refused by the server after the change.
            Assert.Contains("Неверный логин или пароль.", phone.Texts);
            phone.SignIn(business.OwnerEmail, "new-pass-1");
            Assert.IsType<OwnerShell>(phone.Root);
        }
    }
}
