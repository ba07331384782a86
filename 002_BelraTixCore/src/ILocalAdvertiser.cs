namespace BelraTix.Core;

/// <summary>
/// Announces a service on the local network.
/// </summary>
public interface ILocalAdvertiser : IDisposable
{
    /// <summary>
    /// Because it is IDisposable, whoever creates the advertiser owns it and disposes it.
    /// </summary>
    void Advertise(string serviceName, string serviceType, int port);
}
