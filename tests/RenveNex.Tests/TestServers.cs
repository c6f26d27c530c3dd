namespace RenveNex.Tests;

/// <summary>The loopback servers that tests/servers.sh starts, and the test account on them.</summary>
public static class TestServers
{
    public const string Host = "127.0.0.1";
    public const string User = "tester";
    public const string Password = "segredo-teste1";

    public const int Ssh = 2222;
    public const int Telnet = 2323;
    public const int Vnc = 5921;
    public const string VncPassword = "segredo1";
    public const int Ftp = 2121;
    public const int Ftps = 2122;
    public const int Rdp = 3389;
    public const int Http = 8000;

    /// <summary>The Gestão 360 stand-in (stubs/Gestao360) and its seeded account.</summary>
    public const string Gestao360 = "http://127.0.0.1:5360";
    public const string Gestao360User = "operador";
    public const string Gestao360Password = "segredo-g360";
    public const string Gestao360Pin = "123456";
}
