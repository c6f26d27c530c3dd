using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace RenveNex.Desktop.Connections.Local;

/// <summary>A command-line shell this computer can start.</summary>
/// <param name="Path">The executable.</param>
/// <param name="Arguments">How it is launched; <c>-l</c> runs the login startup files, so the prompt and the PATH a person customised are theirs.</param>
public sealed record LocalShell(string Name, string Path, IReadOnlyList<string> Arguments)
{
    private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Variables that describe the parent terminal or process and would be wrong in the new shell.
    /// COLUMNS and LINES would override the pseudo-terminal's size, and PWD, OLDPWD and SHLVL
    /// belong to the parent shell. DOTNET_STARTUP_HOOKS would load this app's hooks into every .NET
    /// program run from the shell.
    /// </summary>
    private static readonly string[] NotPassedOn =
    [
        "TERM_PROGRAM", "TERM_PROGRAM_VERSION", "TERM_SESSION_ID", "ITERM_SESSION_ID", "ITERM_PROFILE", "LC_TERMINAL", "LC_TERMINAL_VERSION",
        "COLORFGBG", "COLUMNS", "LINES", "PWD", "OLDPWD", "SHLVL",
        "DOTNET_STARTUP_HOOKS",
    ];

    /// <summary>The shells there are, your own first.</summary>
    public static IReadOnlyList<LocalShell> Available()
    {
        if (!PseudoTerminal.IsSupported)
        {
            return [];
        }

        var yours = UsersShell(Environment.GetEnvironmentVariable("SHELL"), CanRun);
        return yours is null ? [] : [yours];
    }

    /// <summary><c>$SHELL</c> when it names something executable, otherwise the platform's own shell.</summary>
    internal static LocalShell? UsersShell(string? variable, Func<string, bool> canRun)
    {
        var candidates = new List<string>();
        // Only an absolute $SHELL is tried, because a relative one would resolve against whatever
        // directory the app runs in.
        if (!string.IsNullOrWhiteSpace(variable) && System.IO.Path.IsPathRooted(variable))
        {
            candidates.Add(variable);
        }

        // The fallbacks are tried in order after $SHELL, and the first that canRun wins. If none
        // passes, the result is null and Available returns an empty list.
        candidates.AddRange(OperatingSystem.IsMacOS() ? ["/bin/zsh"] : ["/bin/bash", "/bin/sh"]);
        var path = candidates.FirstOrDefault(canRun);
        return path is null ? null : new LocalShell(System.IO.Path.GetFileName(path), path, ["-l"]);
    }

    private static bool CanRun(string path)
    {
        try
        {
            // Any one execute bit is enough, whoever it is for. A missing or unreadable file
            // counts as not runnable.
            return File.Exists(path) && (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The home folder, which is where every terminal starts.</summary>
    public static string WorkingDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public IReadOnlyDictionary<string, string> ShellEnvironment() => EnvironmentFor(Environment.GetEnvironmentVariables(), WorkingDirectory, SystemLocale);

    /// <param name="home">Used only when the environment carries none.</param>
    internal Dictionary<string, string> EnvironmentFor(IDictionary inherited, string home, Func<string> locale)
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in inherited)
        {
            // Entries whose key or value is not a string are skipped. With the ordinal comparer,
            // names that differ only in case stay separate.
            if (entry.Key is string name && entry.Value is string value)
            {
                environment[name] = value;
            }
        }

        foreach (var name in NotPassedOn)
        {
            environment.Remove(name);
        }

        // What a shell that is not owned by a terminal emulator is told, and what TUIs test for colours.
        environment["TERM"] = "xterm-256color";
        environment["COLORTERM"] = "truecolor";
        environment["SHELL"] = Path;
        // An empty HOME is treated the same as a missing one.
        if (!environment.TryGetValue("HOME", out var existing) || existing.Length == 0)
        {
            environment["HOME"] = home;
        }

        // Without this a POSIX shell falls back to 7-bit and 😀 arrives as four bytes, not one character.
        if (!environment.TryGetValue("LANG", out var lang) || lang.Length == 0)
        {
            environment["LANG"] = locale();
        }

        return environment;
    }

    /// <summary>
    /// <c>xx_YY.UTF-8</c> for the Mac's own locale.
    /// <para>A Mac app is never started from a shell, so it has no <c>LANG</c>; falling back to <c>C.UTF-8</c>,
    /// which Linux has and macOS does not, is how macOS ended up with 7-bit.</para>
    /// <para>Read from CoreFoundation rather than the CLR's culture: .NET names the
    /// language <c>nb-NO</c> where Apple's <c>LANG</c> is <c>nb_NO</c>, which no locale database holds.</para>
    /// </summary>
    internal static string SystemLocale()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return "C.UTF-8";
        }

        try
        {
            // The name has "Copy", so the caller owns the result and must CFRelease it in the
            // finally below. The identifier from CFLocaleGetIdentifier has "Get", so it is not
            // owned and is not released.
            var locale = CFLocaleCopyCurrent();
            if (locale == IntPtr.Zero)
            {
                return "en_US.UTF-8";
            }

            try
            {
                // Modifiers after '@' are dropped, so "nb_NO@x" becomes "nb_NO". Without an
                // installed UTF-8 locale of that name, the result falls back to en_US.UTF-8.
                return LocaleFor(Services.MacOS.CoreFoundation.Text(CFLocaleGetIdentifier(locale))?.Split('@')[0],
                    name => Directory.Exists(System.IO.Path.Combine("/usr/share/locale", name))) ?? "en_US.UTF-8";
            }
            finally
            {
                Services.MacOS.CoreFoundation.CFRelease(locale);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // If CoreFoundation or its entry points cannot be loaded, the default locale is used.
            return "en_US.UTF-8";
        }
    }

    /// <summary>`nb_NO` → `nb_NO.UTF-8`, only when a locale data file actually carries it.</summary>
    internal static string? LocaleFor(string? identifier, Func<string, bool> installed)
    {
        return !string.IsNullOrEmpty(identifier) && installed(identifier + ".UTF-8") ? identifier + ".UTF-8" : null;
    }

    [DllImport(CoreFoundationPath)]
    private static extern nint CFLocaleCopyCurrent();

    [DllImport(CoreFoundationPath)]
    private static extern nint CFLocaleGetIdentifier(nint locale);
}
