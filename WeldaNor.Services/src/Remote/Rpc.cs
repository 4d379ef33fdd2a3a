using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Security;

namespace WeldaNor.Services.Remote;

// The wire format is JSON: small, readable in a traffic capture, and unlike
// a .NET-specific binary format impossible to deserialize gadget chains from. The dynamic
// values (a service's return type is only known at run time) are carried as a one-member
// object whose name tags the kind, e.g. { "l": 5 }, so the caller knows exactly what to reconstruct.
public static class RpcJson
{
    /// <summary>JSON options shared by the protocol and the middle tier (see MiddleTierService).</summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create() => new()
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters =
        {
            new TaggedObjectConverter(),
            new MasterDefinitionConverter(),
            new ReadOnlySetConverter()
        }
    };

    public static JsonElement ToElement(object? value, Type type) => JsonSerializer.SerializeToElement(value, type, Options);

    public static object? FromElement(JsonElement e, Type type) =>
        e.ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize(e, type, Options);

    private sealed class ReadOnlySetConverter : JsonConverter<IReadOnlySet<string>>
    {
        public override IReadOnlySet<string>? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            r.TokenType == JsonTokenType.Null
                ? null
                : new HashSet<string>(JsonSerializer.Deserialize<string[]>(ref r, o) ?? []);

        public override void Write(Utf8JsonWriter w, IReadOnlySet<string> value, JsonSerializerOptions o) =>
            JsonSerializer.Serialize(w, value.ToArray(), o);
    }

    /// <summary>object? fields (request rows, dialog results, member values). Untagged JSON
    /// numbers come back as decimal.</summary>
    private sealed class TaggedObjectConverter : JsonConverter<object?>
    {
        public override bool HandleNull => true;

        public override object? Read(ref Utf8JsonReader r, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (r.TokenType)
            {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.String:
                    return r.GetString();
                case JsonTokenType.Number:
                    return r.GetDecimal();
                case JsonTokenType.StartObject:
                {
                    using var doc = JsonDocument.ParseValue(ref r);
                    var root = doc.RootElement;
                    var tag = root.EnumerateObject().First();
                    return tag.Name switch
                    {
                        "l" => tag.Value.GetInt64(),
                        "i" => tag.Value.GetInt32(),
                        "d" => decimal.Parse(tag.Value.GetString()!, System.Globalization.CultureInfo.InvariantCulture),
                        "f" => tag.Value.GetDouble(),
                        "s" => tag.Value.EnumerateArray().Select(x => x.GetString()).ToArray(),
                        "dt" => DateOnly.Parse(tag.Value.GetString()!, System.Globalization.CultureInfo.InvariantCulture),
                        _ => tag.Value.Clone()
                    };
                }
                default:
                {
                    using var doc = JsonDocument.ParseValue(ref r);
                    return doc.RootElement.Clone();
                }
            }
        }

        public override void Write(Utf8JsonWriter w, object? value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case null:
                    w.WriteNullValue();
                    break;
                case bool b:
                    w.WriteBooleanValue(b);
                    break;
                case string s:
                    w.WriteStringValue(s);
                    break;
                case long l:
                    w.WriteStartObject();
                    w.WriteNumber("l", l);
                    w.WriteEndObject();
                    break;
                case int i:
                    w.WriteStartObject();
                    w.WriteNumber("i", i);
                    w.WriteEndObject();
                    break;
                case decimal d:
                    w.WriteStartObject();
                    w.WriteString("d", d.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    w.WriteEndObject();
                    break;
                case double f:
                    w.WriteStartObject();
                    w.WriteNumber("f", f);
                    w.WriteEndObject();
                    break;
                case DateOnly dt:
                    w.WriteStartObject();
                    w.WriteString("dt", dt.ToString("yyyy-MM-dd"));
                    w.WriteEndObject();
                    break;
                case IEnumerable<string> arr:
                    w.WriteStartObject();
                    w.WritePropertyName("s");
                    JsonSerializer.Serialize(w, arr.ToArray(), options);
                    w.WriteEndObject();
                    break;
                case JsonElement element:
                    element.WriteTo(w);
                    break;
                default:
                    JsonSerializer.Serialize(w, value, value.GetType(), options);
                    break;
            }
        }
    }

    private sealed class MasterDefinitionConverter : JsonConverter<MasterDefinition>
    {
        public override MasterDefinition? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            r.TokenType == JsonTokenType.Null ? null : MasterCatalog.Get(r.GetString()!);

        public override void Write(Utf8JsonWriter w, MasterDefinition value, JsonSerializerOptions o) => w.WriteStringValue(value.Key);
    }
}

// AES-256-GCM with the pairing code as the shared secret.
// Every message carries a fresh 96-bit nonce and a 128-bit tag; a wrong code fails the tag
// check, which is how the code works as the key per company server.
public sealed class RpcCrypto
{
    private readonly byte[] _key;

    private static ReadOnlySpan<byte> AssociatedData => "WeldaNor-rpc-v1"u8;

    public RpcCrypto(string pairingCode) => _key = DeriveKey(pairingCode);

    /// <summary>Case and punctuation are noise when a person types the code from a slip.</summary>
    public static string Normalise(string code) => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static byte[] DeriveKey(string code) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("WeldaNor-pairing-v1:" + Normalise(code)));

    /// <summary>Generated once per server machine; the admin reads it out to the users.</summary>
    public static string NewPairingCode()
    {
        var raw = RandomNumberGenerator.GetBytes(20);
        var chars = raw.Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % 32]).ToArray();
        return string.Join("-", Enumerable.Range(0, 4).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>nonce(12) + tag(16) + ciphertext.</summary>
    public byte[] Seal(byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(nonce, plain, cipher, tag, AssociatedData);

        var result = new byte[nonce.Length + tag.Length + cipher.Length];
        int offset = 0;
        nonce.CopyTo(result, offset); offset += nonce.Length;
        tag.CopyTo(result, offset); offset += tag.Length;
        cipher.CopyTo(result, offset);
        return result;
    }

    /// <summary>Throws <see cref="CryptographicException"/> on a wrong code or tampering.</summary>
    public byte[] Open(byte[] sealedData)
    {
        if (sealedData.Length < 12 + 16)
        {
            throw new CryptographicException("Message too short.");
        }

        var nonce = sealedData.AsSpan(0, 12);
        var tag = sealedData.AsSpan(12, 16);
        var cipher = sealedData.AsSpan(28);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(_key, 16);
        aes.Decrypt(nonce, cipher, tag, plain, AssociatedData);
        return plain;
    }
}

/// <summary>
/// One entry per logged-in client (token -> user). The value is the <b>licence PC slot</b>:
/// login is refused once every slot is in use by a different client, which is how the "number of
/// client PCs" licence term is enforced. Sessions time out after a while
/// idle, so a crashed client does not hold a slot forever.
/// </summary>
public sealed class SessionStore
{
    private readonly ConcurrentDictionary<string, Entry> _byToken = new();
    private readonly IClock _clock;
    private static readonly TimeSpan Idle = TimeSpan.FromHours(12);

    public SessionStore(IClock clock) => _clock = clock;

    /// <summary>The session for a token. <c>null</c>: unknown (server restart) or idle too long.</summary>
    public SessionInfo? Get(string? token)
    {
        if (token is null || !_byToken.TryGetValue(token, out var e))
        {
            return null;
        }

        if (_clock.UtcNow - e.LastSeenUtc > Idle)
        {
            _byToken.TryRemove(token, out _);
            return null;
        }

        _byToken[token] = e with { LastSeenUtc = _clock.UtcNow };
        return e.Session;
    }

    /// <summary>How many different client PCs are in use, not counting the asker's own.</summary>
    public int ActiveClients(string exceptClientId) => _byToken.Values
        .Where(e => _clock.UtcNow - e.LastSeenUtc <= Idle && e.ClientId != exceptClientId)
        .Select(e => e.ClientId)
        .Distinct()
        .Count();

    /// <summary>
    /// The token for a session. A client logs in once and keeps the token for the whole session
    /// (CompanyConnection), so a user is one login = one slot. Logging in again from the same PC
    /// first gives up its old token: double-clicking the shortcut twice, or a brief network blip
    /// that lost the login reply, must not hand out a second licence seat, and the orphaned token
    /// would otherwise sit in the store holding a slot until idle-timeout.
    /// </summary>
    /// <param name="machine">The client's machine name - what "Logged-in users" shows.</param>
    public string Start(SessionInfo s, string clientId, string machine)
    {
        foreach (string t in _byToken.Where(kv => kv.Value.ClientId == clientId).Select(kv => kv.Key).ToList())
        {
            _byToken.TryRemove(t, out _);
        }

        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _byToken[token] = new Entry(s, clientId, machine, _clock.UtcNow);
        return token;
    }

    public void End(string? token)
    {
        if (token is not null)
        {
            _byToken.TryRemove(token, out _);
        }
    }

    /// <summary>Who is connected, for the server console (one row per client PC).</summary>
    public IReadOnlyList<(string Machine, string Username, DateTime LastSeenUtc)> List() => _byToken.Values
        .Select(e => (e.Machine, e.Session.Username, e.LastSeenUtc))
        .OrderBy(x => x.Machine)
        .ToList();

    private sealed record Entry(SessionInfo Session, string ClientId, string Machine, DateTime LastSeenUtc);
}

/// <summary>
/// Server side. Maps (service name, method) onto the registered services by reflection - so
/// adding a method to a service needs no change here - and runs it as the caller's user. A
/// sanctioned user may do everything their local install may do; the only
/// things refused are the ones that make no sense over a LAN.
/// </summary>
public sealed class RpcDispatcher
{
    private readonly IServiceProvider _services;
    private readonly SessionStore _sessions;
    private readonly ILogger _log;

    private static readonly IReadOnlyDictionary<string, Type> Types = ServiceRegistration.RemoteServices
        .ToDictionary(t => t.Name);

    // Anonymous: login itself, and the screens that have to work before anyone is signed in
    // (the login window's logo, the offline notice). Everything else needs a session.
    private static readonly HashSet<string> Anonymous =
    [
        "AuthService.GetActiveBranchesAsync",
        "AuthService.LoginAsync",
        "CompanyService.GetLogoPathAsync",
        "CompanyService.GetCompanyAsync",
        "AuthService.ChangePasswordAsync",  // forced password change right after login
        // The client asks before the server's data root is configured (local-marker check),
        // and this is the same file the login window's logo already reads anonymously - so
        // serving it any earlier leaks nothing.
        "FileStoreService.ReadAsync",
        "LicenseService.Check",            // checked before login, and on the login screen
        "SetupService.IsSetupCompleteAsync",
        "SystemInfoService.GetAsync"       // the version footer + the server-compat check at login
    ];

    // Refused even to a sanctioned user: there is no caller to own the password this resets.
    private static readonly HashSet<string> Blocked = ["UserAdminService.CreateOrResetServiceUserAsync"];

    public RpcDispatcher(IServiceProvider services, SessionStore sessions, ILogger<RpcDispatcher>? logger = null)
    {
        _services = services;
        _sessions = sessions;
        _log = logger ?? NullLogger<RpcDispatcher>.Instance;
    }

    /// <summary>The public instance method declared on the type with that name and argument
    /// count, or <c>null</c> when there is none.</summary>
    public static MethodInfo? FindMethod(Type type, string name, int argCount) => type
        .GetMethods(BindingFlags.Instance | BindingFlags.Public)
        .SingleOrDefault(m => m.Name == name && m.IsVirtual && !m.IsSpecialName
            && m.DeclaringType == type && m.GetParameters().Length == argCount);

    public async Task<RpcResponse> HandleAsync(RpcRequest r)
    {
        var key = r.Service + "." + r.Method;
        try
        {
            if (r.Service == "$session" && r.Method == "Logout")
            {
                _sessions.End(r.Token);
                return new RpcResponse(true);
            }

            if (!Types.TryGetValue(r.Service, out var type) || Blocked.Contains(key))
            {
                return Refuse("This function is not available over the network.");
            }

            if (type == typeof(LicenseService) && r.Method != nameof(LicenseService.Check))
            {
                return Refuse("Activation is done on the server PC.");
            }

            var method = FindMethod(type, r.Method, r.Args.Length);
            if (method is null)
            {
                return Refuse($"Unknown function {key}.");
            }

            var session = _sessions.Get(r.Token);
            if (session is null && !Anonymous.Contains(key))
            {
                return new RpcResponse(false, Error: "Session ended.", SessionExpired: true);
            }

            var parameters = method.GetParameters();
            var args = new object?[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                args[i] = parameters[i].ParameterType == typeof(SessionInfo)
                    ? session
                    : RpcJson.FromElement(r.Args[i], parameters[i].ParameterType);
            }

            // The login screen renders the company logo before anybody is signed in.
            if (key == "FileStoreService.ReadAsync" && session is null && !Path.GetFileName((string?)args[0] ?? "").StartsWith("logo_", StringComparison.OrdinalIgnoreCase))
            {
                return new RpcResponse(false, Error: "Session ended.", SessionExpired: true);
            }

            if (key == "AuthService.ChangePasswordAsync" && session is not null && (long)args[0]! != session.UserId)
            {
                return Refuse("You can change only your own password.");
            }

            var instance = _services.GetRequiredService(type);
            object? result;
            try
            {
                result = method.Invoke(instance, args);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                throw tie.InnerException;
            }

            if (result is Task task)
            {
                await task;
                var taskType = method.ReturnType;
                result = taskType.IsGenericType
                    ? taskType.GetProperty(nameof(Task<object?>.Result))!.GetValue(task)
                    : null;
            }

            // A successful login opens a session and claims the PC's licence slot.
            string? newToken = null;
            if (key == "AuthService.LoginAsync" && result is LoginResult { Outcome: LoginOutcome.Success, Session: { } ok })
            {
                var limit = _services.GetService<LicenseService>()?.Check().License?.MaxClientPcs ?? 0;
                if (_sessions.ActiveClients(r.ClientId) >= limit)
                {
                    return Refuse(limit == 0
                        ? "This license does not include client PCs. Contact Northgate Systems to add them."
                        : $"All {limit} client PC(s) of this license are in use. Log out on another PC, or contact Northgate Systems for more.");
                }

                newToken = _sessions.Start(ok, r.ClientId, r.Machine);
            }

            // Declared return type, so a null reference result keeps its declared kind instead
            // of being encoded as raw null (which would collapse to the bare string null on
            // return - SaveAsync and MessageBox both return null to mean "nothing").
            var declared = method.ReturnType.IsGenericType
                ? method.ReturnType.GetGenericArguments()[0]
                : method.ReturnType == typeof(Task) ? typeof(object) : method.ReturnType;
            return new RpcResponse(true, RpcJson.ToElement(result, declared), Token: newToken);
        }
        catch (BusinessRuleException br)
        {
            return new RpcResponse(false, Error: br.Message, BusinessError: true);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Remote call {Key} from {Machine} failed", key, r.Machine);
            return new RpcResponse(false, Error: "Server error: " + ex.Message);
        }
    }

    private static RpcResponse Refuse(string message) => new(false, Error: message, BusinessError: true);
}

public sealed class RpcEndpoint
{
    private readonly RpcDispatcher _dispatcher;
    private readonly RpcCrypto _crypto;

    public RpcEndpoint(RpcDispatcher dispatcher, RpcCrypto crypto)
    {
        _dispatcher = dispatcher;
        _crypto = crypto;
    }

    /// <summary>
    /// <c>null</c> when the body does not decrypt - wrong pairing code, corrupt data, or not a
    /// WeldaNor client - so the caller answers 403, which HttpRpcTransport reads as a refused PC.
    /// </summary>
    public async Task<byte[]?> HandleAsync(byte[] body)
    {
        RpcRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<RpcRequest>(_crypto.Open(body), RpcJson.Options);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }

        if (request is null)
        {
            return null;
        }

        var response = await _dispatcher.HandleAsync(request);
        return _crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(response, RpcJson.Options));
    }
}

public static class ServerKey
{
    private static string FileOf(AppPaths paths) => Path.Combine(paths.ProgramDataRoot, "server-pairing.dat");

    /// <summary>Created on first use; survives restarts, so clients stay paired.</summary>
    public static string LoadOrCreate(AppPaths paths) => Load(paths) ?? Reset(paths);

    public static string? Load(AppPaths paths)
    {
        var file = FileOf(paths);
        return File.Exists(file) ? SecretProtector.TryUnprotect(File.ReadAllText(file)) : null;
    }

    public static string Reset(AppPaths paths)
    {
        var code = RpcCrypto.NewPairingCode();
        Directory.CreateDirectory(paths.ProgramDataRoot);
        File.WriteAllText(FileOf(paths), SecretProtector.Protect(code));
        return code;
    }
}
