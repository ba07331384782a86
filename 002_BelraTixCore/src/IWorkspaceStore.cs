namespace BelraTix.Core;

// Remembered spaces store.
//
// One device can hold accounts in several spaces. Each is its own entry here.

public interface IWorkspaceStore
{
    /// <summary>
    /// Read the entries.
    /// </summary>
    List<WorkspaceEntry> Load();

    /// <summary>
    /// Persist the entries.
    /// </summary>
    void Save(List<WorkspaceEntry> entries);
}
