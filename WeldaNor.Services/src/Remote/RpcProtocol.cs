using System.Text.Json;

namespace WeldaNor.Services.Remote;

/// <summary>
/// One call: a service (or $session), a method, the JSON-encoded arguments, and who is calling (ClientId = the PC identification; Machine, if any). SessionInfo arguments travel as null.
/// </summary>
public sealed record RpcRequest(string Token, string Service, string Method, JsonElement[] Args, string ClientId, string Machine);

/// <summary>
/// The answer to one call. BusinessError marks a refused write, shown to the user with its own message; any other error is not a business rule. Token carries the session's token when the server sends one; SessionExpired means the call's session has ended.
/// </summary>
public sealed record RpcResponse(bool Ok, JsonElement? Result = null, string Error = null, bool BusinessError = false, bool SessionExpired = false, string Token = null);

/// <summary>
/// Covers an unreachable server, a non-success status, a 403 refusal and a reply that cannot be
/// opened; each carries a message meant for the user.
/// </summary>
public sealed class ServerUnavailableException : Exception
{
    public ServerUnavailableException(string message, Exception inner = null) : base(message, inner) { }
}

/// <summary>The session ended (token unknown or expired): the user logs in again.</summary>
public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException() : base("Your session on the WeldaNor server has ended. Please log in again.") { }
}
