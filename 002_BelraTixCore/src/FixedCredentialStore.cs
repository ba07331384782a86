namespace BelraTix.Core;

/// <summary>
/// A credential store that always returns the credentials it was created with.
/// Saving and deleting do nothing.
/// </summary>
public sealed class FixedCredentialStore : ICredentialStore
{
    private Credentials credentials;

    public FixedCredentialStore(Credentials credentials)
    {
        this.credentials = credentials;
    }

    public Credentials Load() => credentials;

    /// <summary>
    /// This discards its argument, so Load keeps returning the constructor's credentials, even
    /// after Delete.
    /// </summary>
    public void Save(Credentials c)
    {
    }

    public void Delete()
    {
    }
}
