using System.Text.Json;

namespace RenveNex.Core.Updates;

/// <summary>
/// O serviço privilegiado de atualização. Um processo do sistema não pode levantar um assistente
/// de privilégio, logo o serviço nasce no boot pelo launchd (<i>RunAtLoad</i>) e é o
/// Connect, um usuário comum, quem conversa com ele. Checar e instalar são passos separados,
/// e a verificação da assinatura é feita por quem tem o privilégio, nunca por
/// quem pode forjar um entregador.
///
/// <para>
/// O serviço só <i>baixa e instala, nunca busca</i>: quem acha a versão é o Connect. Instalar é o
/// que tem de ser do sistema, porque no Mac o <c>.pkg</c> não instala como
/// usuário, e como no Windows, em que a instalação por conta é ambígua com várias contas. Por
/// isso o serviço é do computador, roda em conta de sistema, e por isso baixa em
/// <c>/Library/Application Support/CYMENEX Connect</c> em vez do HOME: é aí que roda o instalador, e
/// assim nada cruza conta nenhuma.
/// </para>
/// </summary>
public static class ServiceProtocol
{
    public const string Pipe = "PrilaFen.Atualizacoes";

    // Na conta de sistema o HOME é do root, então as pastas saem do caminho comum e valem para
    // o serviço e para a versão usuário igual. Em /Library/Application Support, lugar do
    // computador, aonde o serviço baixa e instala.
    public const string MacFolder = "/Library/Application Support/CYMENEX Connect";

    public const string MacSocket = "/Library/Application Support/CYMENEX Connect/atualizacoes.sock";

    public const string MacLabel = "com.cymenex.renvenex.atualizacoes";

    public const int MaximumRequest = 64 * 1024;

    /// <summary>Um par de linhas. Uma requisição e uma resposta, depois cada lado fecha.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Line<T>(T value) => JsonSerializer.Serialize(value, Json);

    public static T? Read<T>(string line) where T : class
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        try { return JsonSerializer.Deserialize<T>(line, Json); }
        catch (JsonException) { return null; }
    }

    public const string Install = "instalar";
    public const string Result = "resultado";

    /// <summary>
    /// Só para quem o Connect do mesmo uid acabou de instalar, que pergunta
    /// se o serviço novo responde antes de tirar o antigo que o subiu.
    /// </summary>
    public const string State = "estado";
}

/// <summary>
/// Uma chamada do Connect ao serviço. Vai com a entrada e a assinatura como o <c>latest.json</c> as
/// guardou, e o serviço em nada acredita sem conferir.
/// </summary>
public sealed record ServiceRequest(
    string Request,
    string? Entry = null,
    string? Signature = null,
    string? Channel = null);

/// <summary>
/// O que o serviço viu. <b>Ok</b> diz que a instalação foi aceita, e o resultado viaja depois em
/// <c>atualizacao.json</c>, porque o <c>.pkg</c> demora e o socket não
/// segura um usuário esperando por isso. <b>Reason</b> é o que o usuário lê por quê não andou,
/// já em português. <b>Last</b> e <b>Installing</b> vão na
/// resposta de estado, e <b>Installing</b> é o que deixa outra instância do Connect não correr
/// por cima da mesma instalação.
/// </summary>
public sealed record ServiceResponse(
    bool Ok,
    string? Reason = null,
    InstallResult? Last = null,
    string? Installing = null);
