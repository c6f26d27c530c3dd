using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using RenveNex.Core.Updates;

namespace RenveNex.App.Updates;

/// <summary>
/// The client cannot turn the service off, so it cannot be left able to hand it something
/// to run either: the folder is only written by the service itself and by administrators,
/// and every subfolder inherits that.
/// </summary>
internal static class ProtectedFolder
{
    public static void Prepare(string folder)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        var security = new DirectorySecurity();
        // No inherited entry may add whoever else the folder's parent used to allow.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        foreach (var owner in new[] { system, administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(owner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }

        security.SetOwner(system);

        var directory = new DirectoryInfo(folder);
        if (directory.Exists)
        {
            // A planted reparse point or a foreign owner is set aside rather than trusted: if it
            // could not be removed, the new one would be built exactly where the attacker has it.
            var owner = directory.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // A null owner, where it cannot be read as a SID, counts as foreign too, so only a
            // folder owned by SYSTEM or Administrators is kept in place.
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint) || (owner != system && owner != administrators))
            {
                // The 32 hex digits of the Guid keep the rejected name unique, so repeated runs
                // never collide. MoveTo repoints this DirectoryInfo at the new name, so it is
                // rebuilt for the original path, which then no longer exists.
                directory.MoveTo(folder + ".rejeitada-" + Guid.NewGuid().ToString("N"));
                directory = new DirectoryInfo(folder);
            }
        }

        // Creating with the ACL applies it as the folder appears, leaving no moment with the
        // parent's inherited entries.
        if (!directory.Exists)
            directory.Create(security);
        else
            directory.SetAccessControl(security);
    }

    /// <summary>
    /// Only the one that write zone above Program Files was in the way of anyone using the program
    /// without elevation: every other application folder is writable by its users already and only
    /// UAC asking first has been in the way, so it is taken out and that folder is locked wherever
    /// it is. Under Program Files it is left alone: that is the ACL every installed application is
    /// born with, and rewriting it here would only trade one behaviour nobody saw for another.
    /// </summary>
    public static void LockAppFolder(string folder)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\');
        // Both sides end in a backslash so only real children match: "C:\Program Files (x86)\App\"
        // does not start with "C:\Program Files\". When the path cannot be resolved, nothing is
        // exempted.
        if (programFiles.Length > 0
            && (folder.TrimEnd('\\') + "\\").StartsWith(programFiles + "\\", StringComparison.OrdinalIgnoreCase))
            return;

        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        var security = new DirectorySecurity();
        // No inherited entry may add anyone else the folder's parent used to allow.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var inherited = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl,
            inherited, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl,
            inherited, PropagationFlags.None, AccessControlType.Allow));
        // The files are read, never left where any signed-in user could write to them.
        security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute,
            inherited, PropagationFlags.None, AccessControlType.Allow));

        // The owner is one of the two full-control SIDs, so owning the folder gives nobody new any
        // rights.
        security.SetOwner(administrators);

        new DirectoryInfo(folder).SetAccessControl(security);
        UpdateLog.Write("serviço: a pasta de instalação fora de Program Files ficou só com escrita para administradores");
    }
}
