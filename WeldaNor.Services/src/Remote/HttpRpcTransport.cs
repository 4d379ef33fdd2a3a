using System.Net;
using System.Net.Http.Headers;

namespace WeldaNor.Services.Remote;

/// <summary>
/// HTTP carrier: <c>POST {address}/rpc</c>. The body is the encrypted envelope; the reply body is the encrypted envelope too. A 403 (the server denies a PC whose ClientId is not licensed) is returned as null, and the client decides what to tell the user.
/// </summary>
public sealed class HttpRpcTransport : IRpcTransport
{
    public const int DefaultPort = 47600;

    private readonly HttpClient _http;

    public HttpRpcTransport(string serverAddress, TimeSpan? timeout = null)
    {
        BaseAddress = ToUri(serverAddress);
        _http = new HttpClient { BaseAddress = BaseAddress, Timeout = timeout ?? TimeSpan.FromSeconds(60) };
    }

    public Uri BaseAddress { get; }

    public static Uri ToUri(string address)
    {
        var text = address.Trim();
        if (!text.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { text = "http://" + text; }
        var uri = new Uri(text);
        return uri.IsDefaultPort ? new UriBuilder(uri) { Port = DefaultPort }.Uri : uri; // a bare address means the default port
    }

    public async Task<byte[]> SendAsync(byte[] sealedRequest)
    {
        using var content = new ByteArrayContent(sealedRequest);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        HttpResponseMessage response;
        try
        {
            // "rpc" is resolved against BaseAddress. If the address has a path without a trailing
            // slash, its last segment is replaced rather than extended.
            response = await _http.PostAsync("rpc", content).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so a slow server gets this
            // same message.
            throw new ServerUnavailableException(
                $"Cannot reach the WeldaNor server at {BaseAddress.Authority}. Check that the server PC is on and connected to the network.", e);
        }

        using (response)
        {
            // Checked before IsSuccessStatusCode; otherwise 403 would throw instead of returning
            // null.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return null; // the server refused this PC (not licensed) – no body to read
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ServerUnavailableException($"The WeldaNor server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            // Read inside the using, before the response is disposed.
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
    }

    public async Task<string> HelloAsync()
    {
        try
        {
            return await _http.GetStringAsync("hello").ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ServerUnavailableException($"No WeldaNor server answered at {BaseAddress.Authority}.", e);
        }
    }
}
