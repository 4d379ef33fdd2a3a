// STAND-IN for the maker's online activation server (it can't be had here). It listens on the
// given loopback prefix and refuses every call, as OnlineActivationClient must cope with: 403
// and a JSON {"message": ...}. Point the WELDANOR_ACTIVATION_SERVER setting at its prefix.
using System.Net;
using System.Text;

namespace WeldaNor.Stubs;

public sealed class RefusingActivationServer : IDisposable
{
    public const string Message = "Online activation is not available. Please contact the WeldaNor team.";
    private readonly HttpListener _listener = new();

    /// <param name="prefix">e.g. http://127.0.0.1:5123/</param>
    public RefusingActivationServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            byte[] body = Encoding.UTF8.GetBytes("{\"message\":\"" + Message + "\"}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
