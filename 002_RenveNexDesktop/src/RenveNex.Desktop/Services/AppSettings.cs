using System.Text.Json;
using RenveNex.Core.Storage;
using RenveNex.Core.Web;

namespace RenveNex.Desktop.Services;

/// <summary>
/// Preferences kept between sessions. Nothing sensitive lives here.
/// </summary>
public sealed class AppSettings
{
  /// <summary>
  /// Property names are the JSON keys, so renaming one makes its saved value read back as the
  /// default.
  /// </summary>
  public string Theme { get; set; } = "System";
  public int IdleLockMinutes { get; set; } = 10;
  public int ClipboardClearSeconds { get; set; } = 30;

  /// <summary>
  /// A feed address to check instead of the public one; only https or a loopback
  /// address is taken.
  /// </summary>
  public string? UpdateFeed { get; set; }

  /// <summary>
  /// Whether the server panel lists hidden items. Off by default.
  /// </summary>
  public bool ShowHiddenRemoteFiles { get; set; }

  /// <summary>
  /// Whether the local (On your computer) panel lists hidden items. Off by
  /// default, like the server panel.
  /// </summary>
  public bool ShowHiddenLocalFiles { get; set; }

  /// <summary>
  /// Which update channel is followed.
  /// </summary>
  public string? UpdateChannel { get; set; } = "estavel";

  /// <summary>
  /// The version the installer has just been asked for, if its answer has not been read yet.
  /// </summary>
  public string? PendingUpdateVersion { get; set; }

  /// <summary>The notes the user saw when it was offered, shown again at the end.</summary>
  public List<string>? PendingUpdateNotes { get; set; }

  /// <summary>When the installation was requested.</summary>
  public DateTimeOffset? PendingUpdateSince { get; set; }

  // One forced update may spend a few unprompted attempts.

  /// <summary>
  /// Which update the attempt is for, so counting can start again when the feed offers
  /// the next one.
  /// </summary>
  public string? AutoInstallVersion { get; set; }

  /// <summary>How many unprompted installs were attempted for that version.</summary>
  public int AutoInstallAttempts { get; set; }

  /// <summary>When the last unprompted install was attempted.</summary>
  public DateTimeOffset? AutoInstallLast { get; set; }
  public bool LockOnMinimize { get; set; }  // off by default
  public bool WindowMaximised { get; set; }
  public bool SnippetsClosed { get; set; }

  /// <summary>
  /// Keys typed while a session has the focus and the toolbar unlocked are copied to
  /// the terminal.
  /// On by default: ordinary typing lands in the session without clicking into it first.
  /// </summary>
  public bool SendKeysToSession { get; set; } = true;

  /// <summary>Width of the session's files panel, in pixels (drag to resize).</summary>
  public double SshFilePanelWidth { get; set; } = 320;

  /// <summary>
  /// Height of the transcript panel at the bottom of the FTP sessions.
  /// </summary>
  public double FtpLogHeight { get; set; } = 130;

  /// <summary>
  /// Height of the transfers list at the bottom of the FTP sessions; the table
  /// scrolls when there are more transfers than fit.
  /// </summary>
  public double FtpTransfersHeight { get; set; } = 190;

  /// <summary>How the dragged border splits the single session's width.</summary>
  public double SessionSplitLeft { get; set; } = 0.5;

  /// <summary>Everything the user allowed or would not have allowed in the Google
  /// consent section. Reused for every later session and changed from Preferences.</summary>
  public List<CookieData> GoogleConsent { get; set; } = [];

  /// <summary>
  /// What Edit will not open as text, in megabytes.
  /// </summary>
  public int RemoteEditMaxMegabytes { get; set; } = 64;

  /// <summary>
  /// A missing file, unreadable JSON or an I/O error all give the defaults. Any other exception
  /// reaches the caller.
  /// </summary>
  public static AppSettings Load()
  {
    try
    {
      // A file holding only null deserializes to null, hence the fallback. Keys missing from the
      // file keep the initializers' values.
      return File.Exists(FilePath) ?
        JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings() :
        new AppSettings();
    }
    catch (Exception ex) when (ex is JsonException or IOException)
    {
      return new AppSettings();
    }
  }

  /// <summary>
  /// Only IOException is caught. Any other failure while serializing or writing reaches the caller.
  /// </summary>
  public void Save()
  {
    try
    {
      // The whole object is rewritten on each save, so an I/O error loses every change since the
      // last successful save, without notice.
      File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
    catch (IOException)
    {
      // Not worth interrupting the session.
    }
  }

  private static string FilePath => AppPaths.SettingsFile;

  /// <summary>
  /// Width of the FTP sessions' name column, in pixels (drag the divider in its
  /// header). One width for every FTP session.
  /// </summary>
  public double FileNameColumnWidth { get; set; } = 220;

  /// <summary>
  /// Width of the size column in the FTP file lists, in pixels.
  /// </summary>
  public double FileSizeColumnWidth { get; set; } = 74;

  public double WindowWidth { get; set; } = 1180;
  public double WindowHeight { get; set; } = 720;
}
