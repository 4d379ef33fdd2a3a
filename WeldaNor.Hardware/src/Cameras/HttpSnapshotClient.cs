/*
 * Downloads one camera snapshot over HTTP with optional credentials and a per-call timeout, and
 * returns the body only if it looks like a JPEG.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaNor.Hardware.Cameras;

/// <summary>
/// Fetch one JPEG from a camera HTTP snapshot endpoint.
/// </summary>
public static class HttpSnapshotClient
{
    public static async Task<byte[]> GetJpegAsync(
        string url, string? username, string? password, TimeSpan timeout, CancellationToken ct = default)
    {
        // Credentials are attached only when a username is given, and a null password becomes
        // empty.
        using var handler = new HttpClientHandler
        {
            Credentials = string.IsNullOrEmpty(username)
                ? null
                : new NetworkCredential(username, password ?? ""),
            PreAuthenticate = false,
        };
        using var http = new HttpClient(handler) { Timeout = timeout };

        using var resp = await http.GetAsync(url, ct);
        // Checked before EnsureSuccessStatusCode so that a 401 gets the credential message instead
        // of a generic HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Camera rejected the username / password.");
        resp.EnsureSuccessStatusCode();

        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // FF D8 is the JPEG start-of-image marker. Bodies shorter than four bytes are refused as
        // well.
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            throw new InvalidOperationException("The camera did not return a JPEG image. Check the snapshot URL.");
        return bytes;
    }
}
