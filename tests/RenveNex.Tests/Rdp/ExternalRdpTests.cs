/*
 * Checks the arguments ExternalRdp passes to the FreeRDP client. The first test puts a shell
 * script named xfreerdp3 first on PATH, starts a session embedded in window 4242 and compares what
 * the script recorded. The second test calls Arguments directly for a detached window.
 */
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Connections;

namespace RenveNex.Tests.Rdp;

/// <summary>
/// Shares a collection with RdpTabTests, so xUnit never runs them side by side while this test
/// changes PATH for the whole process.
/// </summary>
[Collection("RDP")]
public sealed class ExternalRdpTests
{
    private static Connection Connection() => new()
    {
        Name = "sala", Protocol = ConnectionProtocol.Rdp, Host = TestServers.Host, Port = 3390, Username = TestServers.User,
        Rdp = { Domain = "CASA", Gateway = " 127.0.0.1:4443 ", ColorDepth = 16, RedirectClipboard = false,
                RedirectDrives = true, RedirectPrinters = true, FullScreen = true },
    };

    /// <summary>A stand-in client on PATH that records its command line and its standard input.</summary>
    [Fact]
    public async Task The_client_gets_args_from_stdin_one_a_line_and_the_password_last()
    {
        var folder = Directory.CreateTempSubdirectory("renvenex-rdp-").FullName;
        var record = Path.Combine(folder, "record");
        var client = Path.Combine(folder, "xfreerdp3");
        // The script writes its command line and then its standard input to a temporary file, and
        // renames it when done, so the record only appears once it is complete.
        File.WriteAllText(client, $"#!/bin/sh\necho \"$@\" > {record}.tmp\ncat >> {record}.tmp\nmv {record}.tmp {record}\n");
        File.SetUnixFileMode(client, (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            using var rdp = new ExternalRdp();
            var exited = new TaskCompletionSource<int>();
            rdp.Exited += code => exited.TrySetResult(code);
            rdp.Start(Connection(), ProtectedSecret.FromChars(TestServers.Password), 4242, (1000, 700), grabKeyboard: false);
            Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // Only /args-from:stdin arrives on the command line. The gateway's surrounding spaces are
        // trimmed, full screen gives way to the 1000×700 tab size because a parent window is
        // given, and the password line comes last.
        Assert.Equal(
        [
            "/args-from:stdin",
            "/v:127.0.0.1:3390", "/u:tester", "/d:CASA", "/cert:tofu", "/log-filters:com.freerdp.core.rdp:DEBUG",
            "/parent-window:4242", "/w:1000", "/h:700", "/bpp:16", "/dynamic-resolution", "/title:CYMENEX Connect · sala",
            "-clipboard", "/gateway:g:127.0.0.1:4443", "+home-drive", "/printer", "-grab-keyboard",
            "/p:" + TestServers.Password,
        ], File.ReadAllLines(record));
    }

    [Fact]
    public void Detached_it_takes_full_screen_and_the_saved_size_and_leaves_out_what_is_not_set()
    {
        // Port 0 falls back to 3389, and a parent window of 0 adds /f with the saved 1600×900. No
        // /u, /d or gateway appears, and there is no /bpp for a depth of 8.
        var connection = new Connection { Name = "x", Host = "127.0.0.1", Port = 0, Rdp = { FullScreen = true, Width = 1600, Height = 900, ColorDepth = 8 } };
        Assert.Equal(
            ["/v:127.0.0.1:3389", "/cert:tofu", "/log-filters:com.freerdp.core.rdp:DEBUG", "/w:1600", "/h:900", "/f",
             "/dynamic-resolution", "/title:CYMENEX Connect · x", "+clipboard"],
            ExternalRdp.Arguments(connection, 0, default, grabKeyboard: true));
    }
}
