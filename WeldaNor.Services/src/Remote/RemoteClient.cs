/*
 * Turns one service call into an encrypted round trip: the request, carrying the current token and
 * caller identity, is serialized, sealed with RpcCrypto and handed to the transport. A null reply
 * from the transport becomes a pairing error. A reply that cannot be opened becomes the same kind
 * of error. The opened reply updates the stored token, then becomes either the result or a typed
 * exception.
 */
using System.Text.Json;
using WeldaNor.Domain;

namespace WeldaNor.Services.Remote;

/// <summary>
/// One per client. Seals each call, keeps the session token between calls, and turns the envelope back into a value or a typed exception.
/// </summary>
public sealed class RemoteClient
{
    private readonly IRpcTransport _transport;
    private readonly RpcCrypto _crypto;
    private readonly string _clientId;
    private readonly string _machine;
    /// <summary>
    /// Null until a reply carries a token, so the first call is sent without one.
    /// </summary>
    private string _token;

    public RemoteClient(IRpcTransport transport, RpcCrypto crypto, string clientId, string machine)
    {
        _transport = transport;
        _crypto = crypto;
        _clientId = clientId;
        _machine = machine;
    }

    public bool HasSession => _token != null;

    public async Task<JsonElement?> CallAsync(string service, string method, JsonElement[] args)
    {
        var request = new RpcRequest(_token, service, method, args, _clientId, _machine);
        var sealedRequest = _crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(request, RpcJson.Options));
        var sealedResponse = await _transport.SendAsync(sealedRequest).ConfigureAwait(false)
            ?? throw new ServerUnavailableException("The WeldaNor server refused this PC: the pairing code does not match. Ask your service engineer to set up this client again.");

        RpcResponse response;
        try
        {
            response = JsonSerializer.Deserialize<RpcResponse>(_crypto.Open(sealedResponse), RpcJson.Options);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            throw new ServerUnavailableException("The answer from the server could not be read (pairing code mismatch).", e);
        }
        // A reply without a token leaves the previous one in place.
        if (response.Token != null) { _token = response.Token; } // keep the server's token

        if (response.SessionExpired)
        {
            // Cleared before throwing, so HasSession turns false and the next call goes out
            // without a token.
            _token = null;
            throw new SessionExpiredException();
        }
        if (!response.Ok)
        {
            // Only replies flagged BusinessError become BusinessRuleException; any other failure
            // becomes InvalidOperationException.
            throw response.BusinessError ? new BusinessRuleException(response.Error ?? "Refused by the server.") : new InvalidOperationException(response.Error);
        }
        return response.Result;
    }

    public async Task LogoutAsync()
    {
        if (_token == null) { return; }
        try { await CallAsync("$session", "Logout", Array.Empty<JsonElement>()).ConfigureAwait(false); }
        catch (Exception) { /* best effort: the server expires the session on its own */ }
        // Cleared even when the logout call failed.
        _token = null;
    }
}
