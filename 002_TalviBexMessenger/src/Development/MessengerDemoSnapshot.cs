/*
 * Records for a worker reply, a demo snapshot of online state with two message histories, and a
 * profile lookup result; the first two override ToString to print fixed text instead of their
 * fields.
 */
namespace TalviBex.Messenger.Development;

internal sealed record WorkerReply(bool Ok, string Data, string Error)
{
    public override string ToString() => Ok ? "Worker reply: success" : "Worker reply: rejected";
}

public sealed record MessengerDemoSnapshot(
    bool Online,
    IReadOnlyList<MessengerHistoryMessage> First,
    IReadOnlyList<MessengerHistoryMessage> Second)
{
    public override string ToString() => "Local messenger demo snapshot (contents hidden)";
}

public sealed record MessengerProfileResult(
    MessengerProfileCode Code,
    Guid DeviceId = default,
    string Fingerprint = "")
{
    /// <summary>
    /// Starts as an empty array, so readers get an empty list rather than null when no initializer
    /// sets it.
    /// </summary>
    public IReadOnlyList<Guid> Conversations { get; init; } = Array.Empty<Guid>();
    public MessengerAccountCode AccountCode { get; init; } = default;
    public Guid ServiceId { get; init; }
    public Guid AccountId { get; init; }
    public string PublicId { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string AvatarPath { get; init; } = "";
    public bool NicknameNeedsReview { get; init; }
}
