using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalvoLio.App.Services;

/// <summary>
/// Folders under ProgramData\ZalvoLio that only LocalSystem and administrators may change: the
/// helper keeps its network recovery journals and staged updates there, out of a user's reach.
/// </summary>
internal static class PrivilegedStorage
{
    internal static string Root { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalvoLio");

    /// <summary>Creates the named folder when missing and returns its full path.</summary>
    public static string DirectoryFor(string name)
    {
        var directory = Path.GetFullPath(Path.Combine(Root, name));
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            return directory;
        }
        // Inheritance is cut so a user-writable ProgramData parent grants nothing here.
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        new DirectoryInfo(directory).Create(security);
        return directory;
    }
}
