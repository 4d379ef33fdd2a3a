using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Licensing;

/// <summary>
/// Talks to the maker's activation server: sends an activation request (kept as pending in the
/// program-data folder until it is answered), starts a free demo, and checks a pending request.
/// The server's address is the setting <c>WELDANOR_ACTIVATION_SERVER</c> (environment).
/// Every failure, including a refusal by the server, comes back as a BusinessRuleException with
/// the text to show.
/// </summary>
public sealed class OnlineActivationClient(AppPaths paths)
{
    public const string ServerSetting = "WELDANOR_ACTIVATION_SERVER";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private string PendingFile => Path.Combine(paths.ProgramDataRoot, "activation-pending.json");

    private sealed record SentReply(int RequestId, string Token);
    private sealed record DemoReply(string Key);
    private sealed record Refusal(string? Message);

    public PendingActivation? LoadPending()
    {
        try { return File.Exists(PendingFile) ? JsonSerializer.Deserialize<PendingActivation>(File.ReadAllText(PendingFile), Json) : null; }
        catch (JsonException) { return null; }
    }

    public void ClearPending() => File.Delete(PendingFile);

    public async Task<PendingActivation> SendAsync(string productId, ActivationRequestForm form)
    {
        SentReply sent = await CallAsync<SentReply>(HttpMethod.Post, "activation/requests", new { productId, form });
        var pending = new PendingActivation(sent.RequestId, sent.Token, DateTime.UtcNow, form.MillName.Trim());
        Directory.CreateDirectory(paths.ProgramDataRoot);
        File.WriteAllText(PendingFile, JsonSerializer.Serialize(pending, Json));
        return pending;
    }

    /// <summary>The signed demo key for this PC.</summary>
    public async Task<string> StartDemoAsync(string productId, ActivationRequestForm form)
        => (await CallAsync<DemoReply>(HttpMethod.Post, "activation/demo", new { productId, form })).Key;

    public Task<OnlineActivationReply> CheckAsync(PendingActivation pending)
        => CallAsync<OnlineActivationReply>(HttpMethod.Get,
            $"activation/requests/{pending.RequestId}?token={Uri.EscapeDataString(pending.Token)}", null, notFound: true);

    private static async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, bool notFound = false)
    {
        string? server = Environment.GetEnvironmentVariable(ServerSetting);
        if (string.IsNullOrWhiteSpace(server))
            throw new BusinessRuleException("Online activation is not set up on this PC. Send the Product ID to the WeldaNor team instead.");
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(server.TrimEnd('/') + "/"), path));
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using HttpResponseMessage response = await Http.SendAsync(request);
            if (notFound && response.StatusCode == HttpStatusCode.NotFound)
                return (T)(object)new OnlineActivationReply(OnlineActivationStatus.NotFound, null, null);
            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                try { message = (await response.Content.ReadFromJsonAsync<Refusal>(Json))?.Message; } catch (JsonException) { }
                throw new BusinessRuleException(message ?? $"The activation server refused the request ({(int)response.StatusCode}).");
            }
            return await response.Content.ReadFromJsonAsync<T>(Json) ?? throw new BusinessRuleException("The activation server sent an empty answer.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            throw new BusinessRuleException("The activation server could not be reached: " + ex.Message);
        }
    }
}
