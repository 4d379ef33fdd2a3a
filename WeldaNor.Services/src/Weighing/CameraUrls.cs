/*
 * Turns a camera's brand, host, ports and channel into an RTSP live URL and an HTTP snapshot URL,
 * and can put a username and password into an RTSP URL. Build chooses a URL pattern from the brand
 * code, and CUSTOM passes the user's own URLs through. WithCredentials is separate and accepts any
 * absolute URL.
 */
namespace WeldaNor.Services.Weighing;

public sealed record CameraInfo(long Id, long WeighbridgeId, int CameraNo, string Name, string Brand, string Host,
                                int RtspPort, int HttpPort, int Channel, bool UseSubStream, string Username, string Password,
                                string RtspUrl, string SnapshotUrl, bool IsActive, long RowVersion, bool HasPassword = false);

public sealed record CameraConnection(int CameraNo, string Name, string LiveUrl, string SnapshotUrl,
                                      string Username, string Password);

/// <summary>Build camera URLs from brand + host + channel (the guided way, so nobody hand-types an RTSP URL).</summary>
public static class CameraUrls
{
    /// <summary>
    /// Build compares against these codes; CPPLUS, like any code other than HIKVISION or CUSTOM,
    /// gets the Dahua-style pattern.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Brands =
    [
        ("HIKVISION", "Hikvision"),
        ("DAHUA", "Dahua"),
        ("CPPLUS", "CP Plus"),
        ("CUSTOM", "Other / custom URL")
    ];

    public static (string Rtsp, string Snapshot) Build(string brand, string host, int rtspPort, int httpPort,
                                                       int channel, bool subStream, string? customRtsp, string? customSnapshot)
    {
        if (brand == "CUSTOM")
        {
            // Custom URLs are trimmed, and blank or whitespace-only ones become null.
            return (Blank(customRtsp), Blank(customSnapshot));
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            return (null, null);
        }

        host = host.Trim();
        // With host "cam1", rtspPort 554, channel 2 and subStream true, the Hikvision live URL
        // ends "Channels/202". Its snapshot always uses stream 01, giving "channels/201/picture".
        return brand == "HIKVISION"
            ? ($"rtsp://{host}:{rtspPort}/Streaming/Channels/{channel}0{(subStream ? 2 : 1)}",
               $"http://{host}:{httpPort}/ISAPI/Streaming/channels/{channel}01/picture")
            : ($"rtsp://{host}:{rtspPort}/cam/realmonitor?channel={channel}&subtype={(subStream ? 1 : 0)}",
               $"http://{host}:{httpPort}/cgi-bin/snapshot.cgi?channel={channel}");
    }

    /// <summary>
    /// Embed username/password in an RTSP URL's authority (<c>user:pass@host</c>).
    /// Returns the URL unchanged when there's nothing to embed or it has userinfo already.
    /// </summary>
    public static string WithCredentials(string rtsp, string? user, string? password)
    {
        // Leaves the URL unchanged when the user is null or empty, the URL is not absolute, or it
        // already has userinfo.
        if (string.IsNullOrEmpty(user) || !Uri.TryCreate(rtsp, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return rtsp;
        }

        // Both values are escaped, so a user "a@b" becomes "a%40b", and an empty password leaves
        // out the colon.
        var creds = Uri.EscapeDataString(user) + (string.IsNullOrEmpty(password) ? "" : ":" + Uri.EscapeDataString(password));
        return $"{uri.Scheme}://{creds}@{uri.Authority}{uri.PathAndQuery}";
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
