namespace Ixroto.Application.AiOnboarding;

public sealed record AiPairingGenerateRequest(Guid StoreId);

/// <summary>
/// A one-time key the assistant enters to pair with the store; it stops working at ExpiresAt.
/// </summary>
public sealed record AiPairingGenerateResult(
    string Code,
    DateTimeOffset ExpiresAt);
