using System.Net.Http.Json;
using Microsoft.Maui.Devices;

namespace Ixroto.Owner.Android;

/// <summary>
/// Sign-in shared by the login screen and the registration result: POST /api/mobile/auth/login,
/// then the session is stored and the window switches to the owner shell or the till.
/// </summary>
public static class AuthFlow
{
    public const string LoginPath = "/api/mobile/auth/login";

    /// <summary>
    /// <paramref name="status"/> gets the progress and error text; <paramref name="onError"/> gets
    /// the HTTP code and raw body of a refused sign-in (0 and the message when the server was not
    /// reached). True once the new root is shown.
    /// </summary>
    public static async Task<bool> LoginAsync(string? userName, string? password, string? storeId,
        Action<string> status, Action<int, string>? onError)
    {
        var user = userName?.Trim() ?? string.Empty;
        if (user.Length == 0 || string.IsNullOrEmpty(password))
        {
            status("Введите логин и пароль.");
            return false;
        }
        Guid? store = null;
        if (!string.IsNullOrWhiteSpace(storeId))
        {
            if (!Guid.TryParse(storeId.Trim(), out var parsed))
            {
                status("Store ID указан неверно.");
                return false;
            }
            store = parsed;
        }

        var session = AppServices.Get<SessionState>();
        status("Входим...");
        try
        {
            var request = new MobileLoginRequest(user, password, store, DeviceInfo.Current.Name, session.DeviceId(), nameof(MobileMode.Owner));
            using var response = await AppServices.Get<ApiClient>().PostAsJsonNoAuthAsync(LoginPath, request);
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                var body = await response.Content.ReadAsStringAsync();
                status(code == 401
                    ? "Неверный логин или пароль."
                    : IsSuspendedBusiness(code, body)
                        ? "Доступ приостановлен: продлите тариф."
                        : Formats.TryGetJsonMessage(body) ?? $"Вход не выполнен (HTTP {code}).");
                onError?.Invoke(code, body);
                return false;
            }

            var login = await response.Content.ReadFromJsonAsync<MobileLoginResponse>(ApiClient.JsonOptions);
            if (login is null || string.IsNullOrWhiteSpace(login.AccessToken))
            {
                status("Сервер вернул пустой ответ.");
                return false;
            }

            await session.SaveTokenAsync(login.AccessToken);
            session.OwnerName = string.IsNullOrWhiteSpace(login.User.DisplayName) ? login.User.UserName : login.User.DisplayName;
            session.BusinessName = login.Business.Name;
            session.BusinessId = login.Business.Id;
            session.StoreId = login.StoreId != Guid.Empty ? login.StoreId : login.User.StoreId;
            session.StoreName = login.StoreName;
            session.Role = login.Role;
            session.DisabledFeatures = login.DisabledFeatures ?? new List<string>();
            var pos = string.Equals(login.Mode, nameof(MobileMode.CashierPos), StringComparison.OrdinalIgnoreCase);
            session.LastMode = pos ? "pos" : "owner";
            if (login.Snapshot is { } snapshot && session.StoreId != Guid.Empty)
                AppServices.Get<SnapshotStore>().Apply(snapshot);

            status("Вход выполнен.");
            AppRoot.SetRoot(pos ? RootKind.Pos : RootKind.Owner);
            return true;
        }
        catch (Exception ex)
        {
            var message = "Нет связи: " + Formats.Friendly(ex);
            status(message);
            onError?.Invoke(0, message);
            return false;
        }
    }

    /// <summary>
    /// The server refuses a business whose subscription is suspended or unpaid with 402 or 403
    /// and says why in the body.
    /// </summary>
    public static bool IsSuspendedBusiness(int code, string body) =>
        code is 402 or 403
        && (Formats.Contains(body, "suspended") || Formats.Contains(body, "expired") || Formats.Contains(body, "payment is required"));
}
