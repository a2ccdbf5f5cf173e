namespace Ixroto.Owner.Android;

/// <summary>
/// Данные QR-приглашения: адреса бэка и одноразовый токен.
/// </summary>
public sealed record PairingInfo(IReadOnlyList<string> Hosts, string Token);
