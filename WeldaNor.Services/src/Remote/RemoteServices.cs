using System.Reflection;
using System.Text.Json;
using Castle.DynamicProxy;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Licensing;

namespace WeldaNor.Services.Remote;

public static class RemoteServices
{
    /// <summary>
    /// Like <see cref="ServiceRegistration.AddWeldaNor"/>, but every service the client uses (ServiceRegistration.RemoteServices) is a dynamic proxy that turns calls into RPC. ILicenseGuard is resolved from the local LicenseService.
    /// </summary>
    public static IServiceCollection AddWeldaNorRemote(this IServiceCollection s, AppPaths paths, WeldaNor.Services.Infrastructure.AppConfig config, RemoteClient client)
    {
        s.AddSingleton(paths);
        s.AddSingleton(config);
        s.AddSingleton<IClock, SystemClock>();
        s.AddSingleton(client);
        s.AddSingleton<UserSession>();

        foreach (var type in ServiceRegistration.RemoteServices)
        {
            // Each proxy is a singleton over the same client, so all services share one session
            // token.
            s.AddSingleton(type, _ => Create(type, client));
        }
        s.AddSingleton<ILicenseGuard>(sp => sp.GetRequiredService<LicenseService>()); // the local activation object

        return s;
    }

    private static readonly ProxyGenerator Generator = new();

    private sealed class Interceptor : IInterceptor
    {
        private readonly RemoteClient _client;
        private readonly string _service;

        public Interceptor(RemoteClient client, string service) { _client = client; _service = service; }

        public void Intercept(IInvocation invocation)
        {
            var method = invocation.Method;
            var parameters = method.GetParameters();
            // Arguments are matched by position. SessionInfo is always sent as null; the rest are
            // encoded by declared parameter type.
            var args = parameters.Select((p, i) => p.ParameterType == typeof(SessionInfo) ? RpcJson.ToElement(null, typeof(object)) : RpcJson.ToElement(invocation.Arguments[i], p.ParameterType)).ToArray();

            if (method.ReturnType == typeof(Task))
            {
                // The Task<JsonElement?> stands in for the plain Task. Its result is dropped, but
                // faults still reach the caller.
                invocation.ReturnValue = _client.CallAsync(_service, method.Name, args);
            }
            else if (method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var resultType = method.ReturnType.GetGenericArguments()[0];
                // T is known only at run time, so the generic helper is closed over it by
                // reflection.
                invocation.ReturnValue = CallTyped.MakeGenericMethod(resultType).Invoke(this, new object[] { method.Name, args });
            }
            else // synchronous method: block on the remote call
            {
                // Runs on the thread pool so the call's continuations never need the blocked
                // caller's context. GetResult rethrows the original exception, not an
                // AggregateException.
                var result = Task.Run(() => _client.CallAsync(_service, method.Name, args)).GetAwaiter().GetResult();
                invocation.ReturnValue = result.HasValue ? RpcJson.FromElement(result.Value, method.ReturnType) : null;
            }
        }

        /// <summary>
        /// Relies on CallAsync&lt;T&gt; being the only CallAsync on Interceptor; GetMethod fails on
        /// more than one.
        /// </summary>
        private static readonly MethodInfo CallTyped = typeof(Interceptor).GetMethod(nameof(CallAsync), BindingFlags.NonPublic | BindingFlags.Instance);
        private async Task<T> CallAsync<T>(string method, JsonElement[] args)
        {
            var result = await _client.CallAsync(_service, method, args).ConfigureAwait(false);
            // A reply without a result yields default(T).
            return result.HasValue ? (T)RpcJson.FromElement(result.Value, typeof(T)) : default;
        }
    }

    /// <summary>
    /// Builds one of the service classes as a remote proxy. The class proxy needs a constructor it can call to start the (never used) implementation: the first, lowest-arity one, with zero/default placeholders.
    /// </summary>
    public static object Create(Type type, RemoteClient client)
    {
        // The chosen constructor really runs, with null for every reference parameter and default
        // for value types, so it must not throw on those.
        var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
        var dummies = ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        // A class proxy intercepts only virtual members; others run the real code. The service is
        // named by the short type name, without namespace.
        return Generator.CreateClassProxy(type, dummies, new Interceptor(client, type.Name));
    }
}
