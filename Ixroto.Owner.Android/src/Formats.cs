using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Ixroto.Domain;

namespace Ixroto.Owner.Android;

/// <summary>Text the pages show: money, periods, roles, errors and cache stamps.</summary>
public static class Formats
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>For example 1234.5 reads "1 234,5 TJS".</summary>
    public static string MoneyText(decimal amount) => amount.ToString("#,0.##", Russian) + " TJS";

    /// <summary>The price of the product's base unit.</summary>
    public static decimal PrimaryPrice(ProductDto product) => product.BasePrice.Amount;

    /// <summary>Accepts both "12,5" and "12.5".</summary>
    public static bool TryParseDecimal(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>Case-insensitive; false when either side is missing.</summary>
    public static bool Contains(string? text, string? part) =>
        !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(part) && text.Contains(part, StringComparison.OrdinalIgnoreCase);

    public static string PeriodTitle(string period) => period switch
    {
        "today" => "Сегодня",
        "30d" => "30 дней",
        _ => "7 дней",
    };

    public static string RoleTitle(UserRole role) => role switch
    {
        UserRole.Owner => "Владелец",
        UserRole.Administrator => "Администратор",
        UserRole.Cashier => "Кассир",
        UserRole.Manager => "Управляющий",
        UserRole.Warehouse => "Склад",
        UserRole.Distributor => "Дистрибьютор",
        _ => role.ToString(),
    };

    /// <summary>A short, human reason for a failed call.</summary>
    public static string Friendly(Exception exception) => exception switch
    {
        TimeoutException or TaskCanceledException => "сервер не ответил вовремя",
        HttpRequestException => "нет связи с сервером",
        JsonException => "сервер прислал непонятный ответ",
        _ => exception.Message,
    };

    /// <summary>
    /// The server's own message (JSON message/error/detail/title, or a short plain-text body);
    /// otherwise the fallback with the HTTP code.
    /// </summary>
    public static async Task<string> ReadErrorAsync(HttpResponseMessage response, string fallback)
    {
        string body;
        try { body = await response.Content.ReadAsStringAsync(); }
        catch { body = string.Empty; }
        var message = TryGetJsonMessage(body);
        if (message is null && !string.IsNullOrWhiteSpace(body) && body.Length <= 200 && !body.TrimStart().StartsWith('{') && !body.TrimStart().StartsWith('<'))
            message = body.Trim();
        return message ?? $"{fallback} (HTTP {(int)response.StatusCode})";
    }

    /// <summary>The message field of a JSON error body, or null when there is none.</summary>
    public static string? TryGetJsonMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var name in new[] { "message", "error", "detail", "title" })
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                        return property.Value.GetString();
                }
            }
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Null when nothing waits and the phone is online, so the hint line hides.</summary>
    public static string? SyncHint(int pending, bool offline) => (pending, offline) switch
    {
        (0, false) => null,
        (0, true) => "Нет интернета — данные обновятся при подключении.",
        (_, true) => $"Нет интернета — {pending} операций ждут отправки.",
        _ => $"{pending} операций ждут отправки.",
    };

    /// <summary>For example "обновлено 12.03 14:05"; null when nothing was cached.</summary>
    public static string? CacheStamp(DateTimeOffset? updatedAt) =>
        updatedAt is { } stamp ? $"обновлено {stamp.ToLocalTime():dd.MM HH:mm}" : null;

    /// <summary>
    /// Trims spaces and trailing slashes and adds https:// when no scheme is given, so
    /// "pos-server.example/" becomes "https://pos-server.example".
    /// </summary>
    public static string NormalizeApiUrl(string? text)
    {
        var url = (text ?? string.Empty).Trim().TrimEnd('/');
        if (url.Length == 0) return SessionState.DefaultApiUrl;
        return url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
    }
}
