using RenveNex.Core.Model;

namespace RenveNex.Desktop.Connections;

/// <summary>The keep-alive interval of an SSH connection: <see cref="SshSettings.KeepAliveSeconds"/>, none when 0.</summary>
public static class SshKeepAlive
{
    public static TimeSpan Interval(SshSettings settings) =>
        settings.KeepAliveSeconds > 0 ? TimeSpan.FromSeconds(settings.KeepAliveSeconds) : Timeout.InfiniteTimeSpan;
}
