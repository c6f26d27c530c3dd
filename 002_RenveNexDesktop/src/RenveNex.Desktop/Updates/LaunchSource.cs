namespace RenveNex.Desktop.Updates;

/// <summary>How this version was opened, because only a person asks for updates.</summary>
public enum Launcher
{
    /// <remarks>
    /// A person's: the only opening that may step aside for an installation in progress.
    /// </remarks>
    Person,

    /// <remarks>
    /// The update service, at the end of an installation.
    /// </remarks>
    Service,

    /// <remarks>
    /// The installation script, reopening the application after the installer ran.
    /// </remarks>
    Script,

    /// <remarks>
    /// The previous copy, reopening the one installed on disk.
    /// </remarks>
    Restart
}

/// <summary>Which launcher a process was given, held apart from how the duration check uses it.</summary>
public static class LaunchSource
{
    /// <summary>
    /// Each string must match what the launchers pass. The script argument is written out again
    /// inside PasswordInstaller.Script.
    /// </summary>
    public const string ServiceArgument = "--aberta-pelo-servico";
    public const string ScriptArgument = "--aberta-pelo-script";
    public const string RestartArgument = "--reiniciada";

    /// <remarks>
    /// The first argument found, in this order, decides; without any of them it was a person.
    /// </remarks>
    public static Launcher From(IEnumerable<string>? args)
    {
        // A null argument list counts as no arguments, so it reads as a person's opening.
        var list = (args is null ? new List<string>() : args.ToList());
        // Exact, case-sensitive matches at any position. With several present, the service wins
        // over the script, and the script over a restart.
        return list.Contains(ServiceArgument, StringComparer.Ordinal) ? Launcher.Service
            : list.Contains(ScriptArgument, StringComparer.Ordinal) ? Launcher.Script
            : list.Contains(RestartArgument, StringComparer.Ordinal) ? Launcher.Restart
            : Launcher.Person;
    }

    /// <summary>
    /// Any other value reads as a person's opening.
    /// </summary>
    public static string Text(Launcher launcher) => launcher switch
    {
        Launcher.Service => "pelo serviço, no fim de uma instalação",
        Launcher.Script => "pelo script de instalação, no fim de uma instalação",
        Launcher.Restart => "pela cópia anterior, para passar à versão instalada",
        _ => "pela pessoa"
    };
}
