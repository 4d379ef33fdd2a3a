namespace WeldaNor.Services.Licensing;

/// <summary>The operator's answers, sent with the registration request.</summary>
public sealed record ActivationRequestForm(string MillName, string ContactName, string Phone,
    string Place, string? Gstin, string? Notes);

/// <summary>What the activation server said.</summary>
public sealed record OnlineActivationReply(OnlineActivationStatus Status, string? Key, string? Message);

/// <summary>A registration waiting for approval.</summary>
public sealed record PendingActivation(int RequestId, string Token, DateTime SentUtc, string MillName);
