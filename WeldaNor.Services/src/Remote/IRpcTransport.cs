namespace WeldaNor.Services.Remote;

/// <summary>The raw byte hop that sealed requests and responses travel over opaquely.</summary>
public interface IRpcTransport
{
    /// <summary>
    /// The bytes pass through unchanged; sealing and unsealing happen outside the transport.
    /// </summary>
    Task<byte[]> SendAsync(byte[] sealedRequest);
}
