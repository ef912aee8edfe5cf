using System.Text.Json;

namespace ZalvoLio.App.Services;

/// <summary>Durably persists system state and removes it after exact restoration.</summary>
internal sealed class NetworkStateJournal<T> : IDisposable where T : class
{
    /// <summary>
    /// Recovery record; it exists only while changed settings may still need reapplying.
    /// </summary>
    readonly string _path;
    /// <summary>
    /// Held open with no sharing for the journal's lifetime so a second instance cannot recover or
    /// overwrite the record concurrently.
    /// </summary>
    readonly FileStream _owner;
    readonly Action<T> _restore;

    public T State { get; private set; }

    public NetworkStateJournal(string directory, string name, Func<T> capture, Action<T> restore)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".json");
        _owner = new(Path.Combine(directory, name + ".lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        _restore = restore;
        try
        {
            // A record left by an earlier run is reapplied before capturing, so the capture sees
            // the original settings rather than half-changed ones.
            RecoverFile(_path, restore);
            State = capture();
            Save();
        }
        catch
        {
            _owner.Dispose();
            throw;
        }
    }

    public void Save()
    {
        // A unique temp name keeps a crash mid-write from corrupting the existing record; the move
        // replaces it whole.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, State);
                // Forced to disk before the move so the renamed file is never empty after a power
                // loss.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Restore()
    {
        if (!File.Exists(_path)) return;
        // The record is deleted only after restore returns; if restore throws, the file stays for
        // the next recovery.
        _restore(State);
        File.Delete(_path);
    }

    public static void Recover(string directory, string name, Action<T> restore)
    {
        var path = Path.Combine(directory, name + ".json");
        if (!File.Exists(path)) return;
        FileStream owner;
        try
        {
            owner = new(Path.Combine(directory, name + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when (
            (exception.HResult & 0xFFFF) is 32 or 33) { return; }
        using (owner) RecoverFile(path, restore);
    }

    static void RecoverFile(string path, Action<T> restore)
    {
        if (!File.Exists(path)) return;
        // A literal null record throws instead of being treated as nothing to restore, keeping the
        // file.
        var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Network recovery record is empty.");
        restore(value);
        File.Delete(path);
    }

    public void Dispose() => _owner.Dispose();
}
