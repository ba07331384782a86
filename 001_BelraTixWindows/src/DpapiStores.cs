using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using BelraTix.Core;

namespace BelraTix.Windows;

// The at-rest wrapping of the stored secrets on Windows: DPAPI, which ties each file to the
// Windows account that wrote it. Only that account can read the data back; for any other
// reader it looks empty.

internal sealed class DpapiCredentialStore : ICredentialStore
{
    /// <summary>
    /// The entropy must match on Protect and Unprotect, so each store's own string keeps its file
    /// from opening as the other store's. Changing this string makes every existing file
    /// unreadable, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = "BelraTix.credentials.v1"u8.ToArray();
    private readonly string path;

    public DpapiCredentialStore(string path)
    {
        this.path = path;
    }

    public Credentials? Load()
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return FileCredentialStore.Deserialize(bytes);
        }
        catch
        {
            // Any failure here, wrong account or changed entropy included, looks the same as never
            // having signed in.
            return null; // missing file or undecryptable
        }
    }

    public void Save(Credentials credentials)
    {
        // The path must include a directory part, or the null-forgiving operator turns into a
        // failure.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var wrapped = ProtectedData.Protect(FileCredentialStore.Serialize(credentials), Entropy, DataProtectionScope.CurrentUser);
        Storage.WriteAtomic(path, wrapped); // an interrupted write must not take the Token with it
    }

    public void Delete()
    {
        try { File.Delete(path); } catch { }
    }
}

internal sealed class DpapiWorkspaceStore : IWorkspaceStore
{
    private static readonly byte[] Entropy = "BelraTix.workspaces.v1"u8.ToArray();
    private readonly string path;

    public DpapiWorkspaceStore(string path)
    {
        this.path = path;
    }

    public List<WorkspaceEntry> Load()
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            // A stored JSON null also comes back as an empty list, so callers never get null.
            return JsonSerializer.Deserialize<List<WorkspaceEntry>>(bytes, Json.Options) ?? [];
        }
        catch
        {
            return []; // first run and unreadable data both mean an empty list
        }
    }

    public void Save(List<WorkspaceEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var wrapped = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(entries, Json.Options), Entropy, DataProtectionScope.CurrentUser);
        Storage.WriteAtomic(path, wrapped);
    }
}
