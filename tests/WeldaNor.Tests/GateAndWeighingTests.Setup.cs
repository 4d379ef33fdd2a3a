using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WeldaNor.Domain;
using WeldaNor.Hardware.Cameras;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Security;
using WeldaNor.Services.Weighing;

namespace WeldaNor.Tests;

/// <summary>The weighbridge setup jobs: weighbridges under the licence cap, cameras and their snapshots, the slip printer (C6–C8).</summary>
public partial class GateAndWeighingTests
{
    private static CameraInfo Camera(long wb, int no, string brand, string host, int httpPort, string? password, string? snapshotUrl = null)
        => new(0, wb, no, "Front", brand, host, 554, httpPort, 1, false, "admin", password!, brand == "CUSTOM" ? "rtsp://127.0.0.1/live" : null!, snapshotUrl!, true, 0);

    [Fact]
    public async Task WeighbridgesAreSavedAndListedWithinTheLicensedNumber()
    {
        await using var h = await TestHost.StartAsync();
        var admin = h.Get<WeighbridgeAdminService>();
        await admin.SaveAsync(h.Session, Bridge(" wb-1 "));
        await admin.SaveAsync(h.Session, Bridge("WB2"));
        Assert.Contains("allows 2 active weighbridge(s)", await Refused(() => admin.SaveAsync(h.Session, Bridge("WB3"))));
        await admin.SaveAsync(h.Session, Bridge("WB3", active: false));

        var all = await admin.ListAsync(h.BranchId);
        Assert.Equal(["WB1", "WB2", "WB3"], all.Select(b => b.Code));
        Assert.Equal(Bridge("WB1", id: all[0].Id) with { Name = "Bridge  wb-1" }, all[0]);
        Assert.Equal(["WB1", "WB2"], (await admin.ListAsync(h.BranchId, activeOnly: true)).Select(b => b.Code));

        // A key for three weighbridges lets the third be switched on.
        Assert.Equal(LicenseStatus.Valid, h.Get<LicenseService>().Activate(h.SignKey(maxWeighbridges: 3)).Status);
        await admin.SaveAsync(h.Session, all[2] with { IsActive = true });
        Assert.Equal(3, (await admin.ListAsync(h.BranchId, activeOnly: true)).Count);

        Assert.Contains("changed by someone else", await Refused(() => admin.SaveAsync(h.Session, all[2] with { Name = "Old copy" })));
        Assert.Contains("'WB1' already exists", await Refused(() => admin.SaveAsync(h.Session, Bridge("wb 1", active: false))));
        Assert.Contains("COM port", await Refused(() => admin.SaveAsync(h.Session, Bridge("WB4", active: false) with { Simulate = false })));
        var op = await OperatorAsync(h);
        Assert.Contains("permission", await Refused(() => admin.SaveAsync(op, Bridge("WB5", active: false))));
    }

    [Fact]
    public async Task ACameraKeepsItsPasswordProtectedAndGivesASnapshot()
    {
        await using var h = await TestHost.StartAsync();
        using var device = new CameraDevice("admin", "Cam@1234");
        long wb = await BridgeAsync(h);
        var cameras = h.Get<CameraAdminService>();
        long id = await cameras.SaveAsync(h.Session, Camera(wb, 1, "HIKVISION", "127.0.0.1", device.Port, "Cam@1234"));

        string stored = await QueryOneAsync<string>(h, "SELECT password_protected FROM cameras WHERE id = @id", new { id });
        Assert.DoesNotContain("Cam@1234", stored);
        Assert.DoesNotContain("Cam@1234", Encoding.UTF8.GetString(Convert.FromBase64String(stored)));
        var listed = Assert.Single(await cameras.ListAsync(h.BranchId, wb));
        Assert.Equal((id, null, true), (listed.Id, listed.Password, listed.HasPassword));

        var conn = Assert.Single(await cameras.GetConnectionsAsync(h.BranchId, wb));
        Assert.Equal("rtsp://admin:Cam%401234@127.0.0.1:554/Streaming/Channels/101", conn.LiveUrl);
        Assert.Equal($"http://127.0.0.1:{device.Port}/ISAPI/Streaming/channels/101/picture", conn.SnapshotUrl);
        byte[] jpeg = await HttpSnapshotClient.GetJpegAsync(conn.SnapshotUrl, conn.Username, conn.Password, TimeSpan.FromSeconds(10));
        Assert.Equal(CameraDevice.Jpeg, jpeg);
    }

    [Fact]
    public async Task CameraEditsKeepOrClearThePasswordAndSnapshotsRefuseBadCredentialsAndNonJpeg()
    {
        await using var h = await TestHost.StartAsync();
        using var device = new CameraDevice("admin", "Cam@1234");
        long wb = await BridgeAsync(h);
        var cameras = h.Get<CameraAdminService>();
        await cameras.SaveAsync(h.Session, Camera(wb, 1, "DAHUA", "127.0.0.1", device.Port, "Cam@1234"));
        long custom = await cameras.SaveAsync(h.Session, Camera(wb, 2, "CUSTOM", "", 80, "Cam@1234", $"http://127.0.0.1:{device.Port}/basic/snap.jpg"));

        // An edit without a password keeps the stored one; an empty one clears it.
        var dahua = (await cameras.ListAsync(h.BranchId, wb))[0];
        await cameras.SaveAsync(h.Session, dahua with { Name = "Gate side" });
        var conns = await cameras.GetConnectionsAsync(h.BranchId, wb);
        Assert.Equal(("Gate side", "Cam@1234"), (conns[0].Name, conns[0].Password));
        Assert.Equal($"http://127.0.0.1:{device.Port}/cgi-bin/snapshot.cgi?channel=1", conns[0].SnapshotUrl);
        foreach (var c in conns)   // Dahua answers with digest, the custom URL with basic
            Assert.Equal(CameraDevice.Jpeg, await HttpSnapshotClient.GetJpegAsync(c.SnapshotUrl, c.Username, c.Password, TimeSpan.FromSeconds(10)));

        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => HttpSnapshotClient.GetJpegAsync(conns[0].SnapshotUrl, "admin", "wrong", TimeSpan.FromSeconds(10)));
        Assert.Equal("Camera rejected the username / password.", bad.Message);
        var html = await Assert.ThrowsAsync<InvalidOperationException>(() => HttpSnapshotClient.GetJpegAsync($"http://127.0.0.1:{device.Port}/login.html", null, null, TimeSpan.FromSeconds(10)));
        Assert.Contains("did not return a JPEG", html.Message);

        var second = (await cameras.ListAsync(h.BranchId, wb))[1];
        await cameras.SaveAsync(h.Session, second with { Password = "" });
        Assert.False((await cameras.ListAsync(h.BranchId, wb))[1].HasPassword);
        Assert.Null(await QueryOneAsync<string?>(h, "SELECT password_protected FROM cameras WHERE id = @custom", new { custom }));

        Assert.Contains("changed by someone else", await Refused(() => cameras.SaveAsync(h.Session, second with { Name = "Stale" })));
        Assert.Contains("Camera 1 is already set up", await Refused(() => cameras.SaveAsync(h.Session, Camera(wb, 1, "CPPLUS", "10.0.0.9", 80, null))));
        Assert.Contains("1 to 4", await Refused(() => cameras.SaveAsync(h.Session, Camera(wb, 5, "CPPLUS", "10.0.0.9", 80, null))));
        Assert.Contains("rtsp://", await Refused(() => cameras.SaveAsync(h.Session, Camera(wb, 3, "CUSTOM", "", 80, null) with { RtspUrl = "http://x" })));
        var op = await OperatorAsync(h);
        Assert.Contains("permission", await Refused(() => cameras.SaveAsync(op, Camera(wb, 3, "CPPLUS", "10.0.0.9", 80, null))));
    }

    [Fact]
    public async Task ThePrinterProfileIsKeptPerBranchMachineAndDocument()
    {
        await using var h = await TestHost.StartAsync();
        var printers = h.Get<PrintProfileService>();
        const string Slip = PrintProfileService.WeighmentSlip;
        var none = await printers.GetAsync(h.BranchId, "GATE-PC", Slip);
        Assert.Equal(PrintProfile.Default(Slip), none);

        var thermal = none with { PrinterName = "TM-T82", Output = "TEXT_THERMAL", Paper = "A5", Copies = 2, CharsPerLine = 42, ShowDialog = false, IncludePhotos = false };
        long id = await printers.SaveAsync(h.Session, "GATE-PC", thermal);
        var saved = await printers.GetAsync(h.BranchId, "gate-pc", Slip);
        Assert.Equal(thermal with { Id = id }, saved);
        Assert.Equal(PrintProfile.Default(Slip), await printers.GetAsync(h.BranchId, "OFFICE-PC", Slip));
        Assert.Equal(PrintProfile.Default("SALES_INVOICE"), await printers.GetAsync(h.BranchId, "GATE-PC", "SALES_INVOICE"));

        await printers.SaveAsync(h.Session, "GATE-PC", saved with { Copies = 3 });
        var after = await printers.GetAsync(h.BranchId, "GATE-PC", Slip);
        Assert.Equal((3, 1L), (after.Copies, after.RowVersion));
        Assert.Contains("changed by someone else", await Refused(() => printers.SaveAsync(h.Session, "GATE-PC", saved with { Copies = 1 })));
        Assert.Contains("Choose the dot-matrix / thermal printer", await Refused(() => printers.SaveAsync(h.Session, "OFFICE-PC", thermal with { PrinterName = " " })));
        Assert.Contains("Copies must be 1 to 5", await Refused(() => printers.SaveAsync(h.Session, "OFFICE-PC", none with { Copies = 6 })));
        Assert.Contains("Characters per line", await Refused(() => printers.SaveAsync(h.Session, "OFFICE-PC", none with { CharsPerLine = 20 })));
        var op = await OperatorAsync(h);
        Assert.Contains("permission", await Refused(() => printers.SaveAsync(op, "OFFICE-PC", none)));
    }

    /// <summary>
    /// The IP camera: a loopback HTTP device that answers /basic/… with basic auth, *.html with a
    /// login page and everything else (the brands' snapshot paths) with digest auth, as cameras do.
    /// </summary>
    private sealed class CameraDevice : IDisposable
    {
        public static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0xFF, 0xD9];
        private const string Realm = "IP Camera", Nonce = "4e6f6e63652d31";
        private readonly HttpListener _listener = new();
        private readonly string _user, _password;

        public int Port { get; }

        public CameraDevice(string user, string password)
        {
            (_user, _password) = (user, password);
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                string path = ctx.Request.Url!.AbsolutePath, auth = ctx.Request.Headers["Authorization"] ?? "";
                bool basic = path.StartsWith("/basic/", StringComparison.Ordinal);
                if (path.EndsWith(".html", StringComparison.Ordinal))
                    Reply(ctx.Response, 200, "text/html", "<html>Login</html>"u8.ToArray());
                else if (basic ? auth == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_user}:{_password}")) : DigestOk(auth, ctx.Request.HttpMethod))
                    Reply(ctx.Response, 200, "image/jpeg", Jpeg);
                else
                {
                    ctx.Response.AddHeader("WWW-Authenticate", basic ? $"Basic realm=\"{Realm}\"" : $"Digest realm=\"{Realm}\", qop=\"auth\", nonce=\"{Nonce}\", algorithm=MD5");
                    Reply(ctx.Response, 401, "text/plain", "Unauthorized"u8.ToArray());
                }
            }
        }

        private bool DigestOk(string auth, string method)
        {
            if (!auth.StartsWith("Digest ", StringComparison.Ordinal)) return false;
            var f = Regex.Matches(auth[7..], @"(\w+)=(?:""([^""]*)""|([^,\s]*))")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
            string ha1 = Md5($"{_user}:{Realm}:{_password}"), ha2 = Md5($"{method}:{f.GetValueOrDefault("uri")}");
            return f.GetValueOrDefault("username") == _user && f.GetValueOrDefault("nonce") == Nonce
                && f.GetValueOrDefault("response") == Md5($"{ha1}:{Nonce}:{f.GetValueOrDefault("nc")}:{f.GetValueOrDefault("cnonce")}:{f.GetValueOrDefault("qop")}:{ha2}");
        }

        private static void Reply(HttpListenerResponse r, int status, string type, byte[] body)
        {
            r.StatusCode = status;
            r.ContentType = type;
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body);
            r.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
