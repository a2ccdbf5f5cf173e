using System.Text.Json.Serialization;

namespace Ixroto.App.WinUI;

// Payload: { "token": "...", "sale": { ...PhoneSaleDto... } }
internal sealed record PhoneSaleEnvelope(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("sale")] PhoneSaleDto Sale);
