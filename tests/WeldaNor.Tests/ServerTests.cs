/*
 * Runs the built WeldaNorServer as a child process through dotnet, on a free loopback port and a
 * data root saved in program data. One test waits for hello, then calls services over HTTP with
 * the stored pairing code, checking the unlicensed licence gate and that a wrong code gets no
 * reply; two expect exit code 1 on a Standalone config or a missing data root. The last hands
 * sealed requests straight to an in-process RpcEndpoint to test login, writes and the
 * one-client-PC slot.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Remote;

namespace WeldaNor.Tests;

/// <summary>
/// The server as users run it (the built WeldaNorServer on a Server-mode data root, on a free
/// loopback port), and the client side joined to the dispatcher behind the licence gate.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port; the listener is disposed on
    /// return so the server can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// Runs the server DLL from the test output folder; ArgumentList passes each argument
    /// separately, so a data-root path with spaces stays one argument.
    /// </summary>
    private static Process StartServer(string programData)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "WeldaNorServer.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { dll, "--programdata", programData }) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    private static IServiceProvider ClientServices(AppPaths paths, RemoteClient client)
        => new ServiceCollection().AddWeldaNorRemote(paths, new AppConfig { DeploymentMode = DeploymentMode.Client }, client).BuildServiceProvider();

    [Fact]
    public async Task TheBuiltServerAnswersHelloAndRpcAndHoldsTheLicenceGate()
    {
        // The company is set up on the data root first, as the app on the server PC does.
        await using TestHost local = await TestHost.StartAsync(licensed: false, ownKey: false);
        // With licensed: false nothing is activated; this Server-mode config with the free port is
        // saved where StartServer points the process.
        int port = FreePort();
        new AppConfig { DeploymentMode = DeploymentMode.Server, DataRoot = local.Config.DataRoot, ServerPort = port }.Save(local.Paths);

        using Process server = StartServer(local.Paths.ProgramDataRoot);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            string? hello = null;
            // Polls up to 100 times, waiting 200 ms after each refused connection (about 20
            // seconds), and stops early once hello answers or the process has exited.
            for (int i = 0; i < 100 && hello is null && !server.HasExited; i++)
            {
                try { hello = await http.GetStringAsync("hello"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.NotNull(hello);
            using JsonDocument doc = JsonDocument.Parse(hello!);
            Assert.Equal("WeldaNor", doc.RootElement.GetProperty("name").GetString());
            Assert.Equal("1.0.0", doc.RootElement.GetProperty("version").GetString());

            // A stranger below, built with a newly made code instead of this stored one, is
            // expected to get ServerUnavailableException rather than a reply.
            string code = ServerKey.Load(local.Paths)!;
            var client = new RemoteClient(new HttpRpcTransport($"127.0.0.1:{port}"), new RpcCrypto(code), "pc-1", "TEST-PC");
            IServiceProvider remote = ClientServices(local.Paths, client);
            Assert.True(await remote.GetRequiredService<SetupService>().IsSetupCompleteAsync());
            Assert.Equal(LicenseStatus.NotActivated, remote.GetRequiredService<LicenseService>().Check().Status);
            var refused = await Assert.ThrowsAsync<BusinessRuleException>(() =>
                remote.GetRequiredService<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, local.BranchId));
            Assert.Contains("does not include client PCs", refused.Message);

            var stranger = new RemoteClient(new HttpRpcTransport($"http://127.0.0.1:{port}"), new RpcCrypto(RpcCrypto.NewPairingCode()), "pc-2", "OTHER");
            await Assert.ThrowsAsync<ServerUnavailableException>(() => ClientServices(local.Paths, stranger).GetRequiredService<SetupService>().IsSetupCompleteAsync());
        }
        finally
        {
            // Killing the whole tree and waiting for exit means the process is gone before the
            // TestHost, declared earlier and so disposed later, deletes its folder.
            server.Kill(entireProcessTree: true);
            await server.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task TheServerRefusesToStartOnADataRootInAnotherMode()
    {
        string root = Path.Combine(Path.GetTempPath(), "weldanor-test-" + Guid.NewGuid().ToString("N"));
        var paths = new AppPaths(root);
        new AppConfig { DeploymentMode = DeploymentMode.Standalone, DataRoot = root, ServerPort = FreePort() }.Save(paths);
        using Process server = StartServer(root);
        Assert.True(server.WaitForExit(60_000));
        Assert.Equal(1, server.ExitCode);
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void TheServerRefusesAMissingDataRootWithoutCreatingIt()
    {
        string root = Path.Combine(Path.GetTempPath(), "weldanor-test-" + Guid.NewGuid().ToString("N"));
        var paths = new AppPaths(root);
        string dataRoot = Path.Combine(root, "unplugged-drive");
        new AppConfig { DeploymentMode = DeploymentMode.Server, DataRoot = dataRoot, ServerPort = FreePort() }.Save(paths);
        // Starting twice checks that the refusal repeats; a server still running after 60 seconds
        // is killed before the assertion fails, so no process is left behind.
        for (int start = 0; start < 2; start++)
        {
            using Process server = StartServer(root);
            bool exited = server.WaitForExit(60_000);
            if (!exited) server.Kill(entireProcessTree: true);
            Assert.True(exited);
            Assert.Equal(1, server.ExitCode);
        }
        // Files in the bootstrap log folder show the start was logged outside the missing data
        // root.
        Assert.False(Directory.Exists(dataRoot));
        Assert.NotEmpty(Directory.GetFiles(paths.BootstrapLogFolder));
        Directory.Delete(root, recursive: true);
    }

    /// <summary>Hands the sealed bytes straight to the server's endpoint; a null answer is the 403.</summary>
    private sealed class EndpointTransport(RpcEndpoint endpoint) : IRpcTransport
    {
        public async Task<byte[]> SendAsync(byte[] sealedRequest) => (await endpoint.HandleAsync(sealedRequest))!;
    }

    [Fact]
    public async Task AClientPcLogsInReadsAndWritesThroughTheDispatcherWithinItsLicensedSlot()
    {
        // One pairing code is shared by the server's RpcCrypto and both clients, so each can
        // unseal the other's messages.
        const string code = "ABCDE-FGHJK-LMNPQ-RSTUV";
        await using TestHost server = await TestHost.StartAsync(configure: s =>
        {
            s.AddSingleton<SessionStore>();
            s.AddSingleton<RpcDispatcher>();
            s.AddSingleton(new RpcCrypto(code));
            s.AddSingleton<RpcEndpoint>();
        });
        // Both clients share this in-process transport; TestHost's default licence allows one
        // client PC (SignKey's maxClientPcs = 1).
        var transport = new EndpointTransport(server.Get<RpcEndpoint>());
        var first = new RemoteClient(transport, new RpcCrypto(code), "pc-1", "GATE-PC");
        IServiceProvider remote = ClientServices(server.Paths, first);

        var auth = remote.GetRequiredService<AuthService>();
        LoginResult login = await auth.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, server.BranchId);
        Assert.Equal(LoginOutcome.Success, login.Outcome);
        Assert.True(first.HasSession);

        var company = remote.GetRequiredService<CompanyService>();
        // Passes null for the session argument and expects the save to succeed through the session
        // the RemoteClient holds.
        long unitId = await company.SaveBranchAsync(null!, new BranchInfo(0, "U2", "Unit Two", null, null, true, 0));
        Assert.Contains(await company.ListBranchesAsync(login.Session!.CompanyId), b => b.Id == unitId && b.Code == "U2");

        var second = new RemoteClient(transport, new RpcCrypto(code), "pc-2", "OFFICE-PC");
        // With pc-1 holding the only licensed slot, pc-2's login is refused.
        var full = await Assert.ThrowsAsync<BusinessRuleException>(() =>
            ClientServices(server.Paths, second).GetRequiredService<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, server.BranchId));
        Assert.Contains("All 1 client PC(s)", full.Message);

        // Logging out frees the slot: pc-1's services now fail with SessionExpiredException, and
        // pc-2 can log in.
        await first.LogoutAsync();
        await Assert.ThrowsAsync<SessionExpiredException>(() => company.SaveBranchAsync(null!, new BranchInfo(0, "U3", "Unit Three", null, null, true, 0)));
        LoginResult again = await ClientServices(server.Paths, second).GetRequiredService<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, server.BranchId);
        Assert.Equal(LoginOutcome.Success, again.Outcome);
    }
}
