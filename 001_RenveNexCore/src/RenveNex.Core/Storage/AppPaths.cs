namespace RenveNex.Core.Storage;

/// <summary>Onde a aplicação guarda o cofre, as definições e o resto dos seus ficheiros.</summary>
/// <remarks>
/// Com <c>MCRD_DATA_DIR</c> definida, tudo vai para essa pasta: um ambiente isolado, sobretudo
/// para os testes. Sem ela, a pasta de dados da aplicação do utilizador.
/// </remarks>
public static class AppPaths
{
    public static string ApplicationFolderName { get; set; } = "RenveNex";

    /// <summary>A pasta de dados; criada quando é pedida.</summary>
    public static string DataDirectory
    {
        get
        {
            var isolated = Environment.GetEnvironmentVariable("MCRD_DATA_DIR");
            var folder = string.IsNullOrWhiteSpace(isolated)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create), ApplicationFolderName)
                : Path.GetFullPath(isolated);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static string VaultFile => Path.Combine(DataDirectory, "vault.bin");
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string UpdateLogFile => Path.Combine(DataDirectory, "atualizacoes.log");
    public static string UpdatesDirectory => Path.Combine(DataDirectory, "updates");
    public static string KnownHostsFile => Path.Combine(DataDirectory, "known_hosts.json");
    public static string KnownCertificatesFile => Path.Combine(DataDirectory, "known_certificates.json");

    /// <summary>A sessão do Gestão 360 (o nome é o de <c>Gestao360Session.FileName</c>).</summary>
    public static string Gestao360File => Path.Combine(DataDirectory, "gestao360.bin");

    public static string StagingDirectory => Path.Combine(DataDirectory, "staging");
    public static string ProfilesDirectory => Path.Combine(DataDirectory, "profiles");
    public static string ChromiumLogFile => Path.Combine(DataDirectory, "chromium.log");
}
