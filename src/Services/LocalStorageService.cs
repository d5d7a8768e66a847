namespace Obrilia.Services;

/// <summary>
/// The device agent's local store, a folder in the app data directory.
/// </summary>
public class LocalStorageService
{
    private readonly string _directory = Path.Combine(FileSystem.AppDataDirectory, "Obrilia", "agent");

    /// <summary>
    /// Deletes the whole folder recursively; a missing folder is a no-op.
    /// </summary>
    public Task ClearAsync()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);

        return Task.CompletedTask;
    }
}
