using System.Diagnostics;

namespace RenveNex.Tests.Rdp;

/// <summary>
/// The RDP tab against xrdp on 127.0.0.1 (tests/servers.sh) with the freerdp3 client, in a real X11 window
/// under xvfb-run: tests/RdpWindow holds one RdpTab and answers commands (the headless platform has no
/// native child window for FreeRDP to draw into).
/// </summary>
[Collection("RDP")] // ExternalRdpTests puts a stand-in client on PATH for a moment
public sealed class RdpTabTests
{

    private static readonly Lazy<string> Harness = new(() =>
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "tests", "RdpWindow"))) root = Path.GetDirectoryName(root)!;
        var output = Path.Combine(Path.GetTempPath(), "renvenex-rdpwindow");
        using var build = Process.Start("dotnet", ["build", Path.Combine(root, "tests", "RdpWindow"), "-nologo", "-v", "q", "-o", output])!;
        build.WaitForExit();
        Assert.Equal(0, build.ExitCode);
        return Path.Combine(output, "RdpWindow.dll");
    });

    /// <summary>An Xvfb of the tests' own, stopped when they end.</summary>
    private static readonly Lazy<string> Display = new(() =>
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-screen", "0", "1280x800x24", "-nolisten", "tcp"])
            { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => xvfb.Kill();
        return ":" + xvfb.StandardOutput.ReadLine();
    });

    private static readonly string Dotnet = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
        .Select(folder => Path.Combine(folder, "dotnet")).First(File.Exists);

    private sealed class Window : IDisposable
    {
        private readonly Process _process;

        /// <param name="path">the PATH the tab looks for the FreeRDP client on, when not this one</param>
        public Window(int port, string user, string password, string? path = null)
        {
            var start = new ProcessStartInfo(Dotnet, [Harness.Value, TestServers.Host, port.ToString(), user, password])
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["DISPLAY"] = Display.Value;
            if (path != null) start.Environment["PATH"] = path;
            _process = Process.Start(start)!;
        }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>The next line that starts with <paramref name="prefix"/>, without it.</summary>
        public async Task<string> Next(string prefix)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            while (await _process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                if (line.StartsWith(prefix + " ", StringComparison.Ordinal)) return line[(prefix.Length + 1)..];
            throw new EndOfStreamException("the RDP window ended without " + prefix);
        }

        /// <summary>Sends <paramref name="command"/> until its answer is <paramref name="expected"/>, or 10 s pass.</summary>
        public async Task<string> Until(string command, string prefix, string expected)
        {
            string answer = "";
            for (int i = 0; i < 20 && answer != expected; i++)
            {
                if (i > 0) await Task.Delay(500);
                Send(command);
                answer = await Next(prefix);
            }
            return answer;
        }

        /// <summary>The size of FreeRDP's window inside the tab and whether it shows more than one colour, once it is <paramref name="size"/> and drawn or 10 s pass.</summary>
        public async Task<(string Size, bool Drawn)> Look(string size)
        {
            (string, bool) seen = default;
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(500);
                Send("look");
                var child = (await Next("CHILD")).Split(' ');
                seen = (child[0], child.Length > 1 && int.Parse(child[1]) > 1);
                if (seen == (size, true)) break;
            }
            return seen;
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(10_000)) _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }

    [Fact]
    public async Task Connects_draws_inside_the_tab_follows_its_size_starts_again_and_ends_with_it()
    {
        using var window = new Window(TestServers.Rdp, TestServers.User, TestServers.Password);
        Assert.Equal("Connecting|A ligar…|127.0.0.1:3389|0", await window.Next("STATUS"));
        Assert.Equal("Connected|Ligado||0", await window.Next("STATUS"));
        Assert.Equal(("1000x700", true), await window.Look("1000x700"));   // FreeRDP's window fills the tab and shows the session

        window.Send("resize 800 600");
        Assert.Equal(("800x600", true), await window.Look("800x600"));

        window.Send("kill");
        Assert.StartsWith("Failed|Não foi possível ligar|", await window.Next("STATUS"));
        window.Send("retry");                                // "Tentar de novo"
        Assert.StartsWith("Connecting|", await window.Next("STATUS"));
        Assert.StartsWith("Connected|", await window.Next("STATUS"));

        window.Send("close");
        Assert.Equal("0", await window.Until("clients", "CLIENTS", "0"));
    }

    [Fact]
    public async Task Missing_password_user_server_or_client_each_say_so()
    {
        async Task<string> Failure(int port, string user, string password, string? path = null)
        {
            using var window = new Window(port, user, password, path);
            await window.Next("STATUS");
            return await window.Next("STATUS");
        }

        Assert.Equal("Failed|Não foi possível ligar|Esta ligação não tem palavra-passe guardada. Edite-a e preencha a palavra-passe.|0",
            await Failure(TestServers.Rdp, TestServers.User, "-"));
        Assert.Equal("Failed|Não foi possível ligar|Esta ligação não tem utilizador. Edite-a e preencha o utilizador e a palavra-passe.|0",
            await Failure(TestServers.Rdp, "-", TestServers.Password));
        var refused = (await Failure(3399, TestServers.User, TestServers.Password)).Split('|');
        Assert.Equal(["Failed", "Não foi possível ligar", "Não foi possível contactar o servidor nessa porta."], refused[..3]);
        Assert.True(int.Parse(refused[3]) > 0);              // with the client's log
        var empty = Directory.CreateTempSubdirectory("renvenex-nopath-").FullName;
        Assert.StartsWith("Failed|Não foi possível ligar|Não foi encontrado nenhum cliente FreeRDP",
            await Failure(TestServers.Rdp, TestServers.User, TestServers.Password, empty));
    }
}
