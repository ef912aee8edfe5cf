/*
 * Keeps a JSON snapshot of host state next to an exclusively opened .lock file, so the state
 * captured before a change can be put back. This is done either by the owning instance or, once no
 * owner holds the lock, by the static Recover. The constructor first replays any leftover
 * snapshot, then captures and saves fresh state. Restore applies that state and deletes the file,
 * and Save replaces the file through a temporary copy.
 */
using System.IO;
using System.Text.Json;

namespace ZalvoLio.App.Services;

/// <summary>
/// Exclusively owned, atomically replaced snapshot for host state that must
/// survive a normal process exit but is normally restored immediately.
/// </summary>
internal sealed class NetworkStateJournal<T> : IDisposable where T : class
{
    private readonly string _path;
    private readonly FileStream _owner;
    private readonly Action<T> _restore;
    public T State { get; private set; }

    public NetworkStateJournal(string directory, string name, Func<T> capture, Action<T> restore)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".json");
        // With FileShare.None, no second journal can open this lock while this instance lives; the
        // lock is released only in Dispose or on constructor failure.
        _owner = new FileStream(Path.Combine(directory, name + ".lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        _restore = restore;
        try
        {
            // A leftover snapshot is restored before capture, so the captured state is the host's
            // state before any change, not a half-changed one.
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
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, State);
                // Flush(true) writes the data to disk before the move, so the snapshot file is
                // never left partly written.
                output.Flush(true);
            }
            File.Move(temp, _path, true);
        }
        finally
        {
            // The temp file still exists only if writing or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Restore()
    {
        // Without the file there is nothing to undo, so a second Restore does nothing.
        if (!File.Exists(_path)) return;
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
            // Error codes 32 and 33 are Windows sharing and lock violations, which mean another
            // process still owns the lock.
            owner = new FileStream(Path.Combine(directory, name + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
        {
            return; // A live owner still holds this host resource.
        }
        using (owner) RecoverFile(path, restore);
    }

    private static void RecoverFile(string path, Action<T> restore)
    {
        if (!File.Exists(path)) return;
        // A file holding JSON null throws here and is left in place.
        var state = JsonSerializer.Deserialize<T>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Network recovery record is empty.");
        restore(state);
        File.Delete(path);
    }

    public void Dispose() => _owner.Dispose();
}
