namespace RenveNex.App.Updates;

/// <summary>The person who asked for the update, as the service asks for one of its runs.</summary>
public enum Launcher {
    /// <summary>The person's window, which runs the installer itself with their rights.</summary>
    Person,

    /// <summary>The service at logon, which only installs what is pending.</summary>
    Service,

    /// <summary>The installer, for an update delivered with a script instead of a build.</summary>
    Script,

    /// <summary>An installer run under a person's rights reported a code for someone else to restart.</summary>
    Restart
}
