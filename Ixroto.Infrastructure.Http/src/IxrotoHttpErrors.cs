using System.Text.Json;
using Ixroto.Application;

namespace Ixroto.Infrastructure.Http;

/// <summary>
/// Turns a failed central-server response into a CentralSyncException.
/// </summary>
public static class IxrotoHttpErrors
{
    /// <summary>
    /// Returns for a success status. Otherwise throws CentralSyncException with
    /// "{action} failed: {code} {reason}", followed by the server's message when the body carries
    /// one (the "message" or "error" field of a JSON body, or plain text).
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var text = $"{action} failed: {(int)response.StatusCode} {response.ReasonPhrase}";
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        var message = body.StartsWith('{') ? ReadJsonMessage(body) : body.StartsWith('<') ? null : body;
        throw new CentralSyncException(string.IsNullOrWhiteSpace(message) ? text : $"{text} - {message}");
    }

    private static string? ReadJsonMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Name is "message" or "error" && property.Value.ValueKind == JsonValueKind.String)
                {
                    return property.Value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
