namespace BelraTix.Core;

/// <summary>
/// Storage for the device's credentials. Injected rather than constructed globally so each
/// caller gets its own instance.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Read the stored credentials.
    /// </summary>
    Credentials Load();

    /// <summary>
    /// Persist the credentials.
    /// </summary>
    void Save(Credentials credentials);

    /// <summary>
    /// Remove stored credentials. Used by reset.
    /// </summary>
    void Delete();
}
