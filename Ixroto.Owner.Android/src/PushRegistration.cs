using Microsoft.Maui.Devices;

namespace Ixroto.Owner.Android;

/// <summary>
/// Регистрирует устройство в бэке после входа. Push-токен пока не передаётся.
/// </summary>
public static class PushRegistration
{
    /// <summary>
    /// Регистрирует устройство. Сбои молча игнорируются.
    /// </summary>
    public static async Task RegisterAsync()
    {
        try
        {
            var session = AppServices.Get<SessionState>();
            // Without an access token there is no signed-in session, so registration is skipped
            // quietly.
            if (string.IsNullOrWhiteSpace(session.AccessToken)) return;

            var request = new RegisterDeviceRequest(
                session.DeviceId(),
                DeviceInfo.Current.Name,
                "android",
                null);

            // The response is disposed unread, and only thrown errors reach the catch below.
            using var response = await AppServices.Get<ApiClient>().PostAsJsonRawAsync("/api/mobile/devices/register", request);
        }
        catch
        {
            // без сети не регистрируемся - попробуем при следующем входе.
        }
    }
}
