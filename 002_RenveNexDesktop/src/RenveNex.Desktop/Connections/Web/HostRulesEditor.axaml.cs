using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Core.Model;
using RenveNex.Core.Web;

namespace RenveNex.Desktop.Connections.Web;

/// <summary>
/// Editor reutilizável da lista de redirecionamento por host (Host → Destino).
/// </summary>
public partial class HostRulesEditor : UserControl
{
    private readonly List<Row> _rows = [];

    /// <summary>Raiz proposta na primeira fileira quando a lista está vazia.</summary>
    public Func<string> DefaultPattern { get; set; } = static () => "*";

    /// <summary>Qualquer mudança nas fileiras.</summary>
    public event Action? Changed;

    public HostRulesEditor()
    {
        InitializeComponent();
    }

    /// <summary>Número de fileiras na tela.</summary>
    public int Count => _rows.Count;

    public void Load(IEnumerable<HostOverride> rules)
    {
        _rows.Clear();
        RowsPanel.Children.Clear();
        foreach (var rule in rules)
            AddRow(rule);
        ErrorText.IsVisible = false;
    }

    /// <summary>Nova fileira; a primeira já vem com a raiz padrão. O foco vai para o host, ou para o destino se o host já estiver preenchido.</summary>
    public void AddRule()
    {
        var row = AddRow(new HostOverride { Pattern = _rows.Count == 0 ? DefaultPattern() : "" });
        (string.IsNullOrEmpty(row.Pattern.Text) ? row.Pattern : row.Target).Focus();
        Changed?.Invoke();
    }

    /// <summary>Foco no destino da primeira fileira.</summary>
    public void FocusFirst()
    {
        if (_rows.Count > 0)
            _rows[0].Target.Focus();
    }

    /// <summary>Regras válidas. Na primeira falha devolve a mensagem e o campo a corrigir; sem falha, null.</summary>
    public (List<HostOverride> Rules, string? Error, TextBox? Field) Read()
    {
        var rules = new List<HostOverride>();
        string? error = null;
        TextBox? field = null;
        foreach (var row in _rows)
        {
            var portText = (row.Port.Text ?? "").Trim();
            int? port = null;
            if (portText.Length > 0)
            {
                if (!int.TryParse(portText, out var p))
                {
                    field = row.Port;
                    error = "Porta inválida: entre 1 e 65535.";
                    break;
                }

                port = p;
            }

            var rule = new HostOverride
            {
                Pattern = (row.Pattern.Text ?? "").Trim(),
                Target = (row.Target.Text ?? "").Trim(),
                Port = port,
                Enabled = row.Enabled.IsChecked == true,
            };
            var problem = HostOverrideSet.Validate(rule);
            if (problem != null)
            {
                error = problem;
                field = HostOverrideSet.Validate(new HostOverride { Pattern = rule.Pattern, Target = "127.0.0.1" }) != null
                    ? row.Pattern
                    : (rule.Port is < 1 or > 65535 ? row.Port : row.Target);
                break;
            }

            rules.Add(rule);
        }

        ErrorText.Text = error ?? "";
        ErrorText.IsVisible = error != null;
        return (rules, error, field);
    }

    private void Add_Click(object? sender, RoutedEventArgs e) => AddRule();

    /// <summary>
    /// Fileira em grade: ativa, Host, seta, Destino, porta e botão de remover, cada um na sua coluna.
    /// </summary>
    private Row AddRow(HostOverride rule)
    {
        var grid = new Grid { Margin = new(0, 0, 0, 6), ColumnDefinitions = ColumnDefinitions.Parse("28,*,24,*,72,32") };

        var enabled = new CheckBox { IsChecked = rule.Enabled, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(enabled, "Regra ativa");

        var pattern = new TextBox { Text = rule.Pattern };

        var arrow = new TextBlock { Text = "→", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        arrow.Classes.Add("muted");

        var target = new TextBox { Text = rule.Target };

        var port = new TextBox { Text = rule.Port?.ToString() ?? "", Margin = new(6, 0, 0, 0) };
        ToolTip.SetTip(port, "Em branco mantém a porta pedida pelo browser");

        var remove = new Button { Padding = new(5), Margin = new(4, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        remove.Classes.Add("ghost");
        ToolTip.SetTip(remove, "Remover regra");
        var icon = new Avalonia.Controls.Shapes.Path { Width = 13, Height = 13 };
        icon.Classes.Add("icon");
        if (this.TryFindResource("IconTrash", ActualThemeVariant, out var trash) && trash is Avalonia.Media.Geometry trashGeom)
            icon.Data = trashGeom;
        remove.Content = icon;

        Grid.SetColumn(enabled, 0);
        Grid.SetColumn(pattern, 1);
        Grid.SetColumn(arrow, 2);
        Grid.SetColumn(target, 3);
        Grid.SetColumn(port, 4);
        Grid.SetColumn(remove, 5);
        grid.Children.AddRange([enabled, pattern, arrow, target, port, remove]);

        var row = new Row(enabled, pattern, target, port);
        _rows.Add(row);
        RowsPanel.Children.Add(grid);

        remove.Click += (_, _) =>
        {
            _rows.Remove(row);
            RowsPanel.Children.Remove(grid);
            Edited();
        };

        foreach (var box in new[] { pattern, target, port })
            box.TextChanged += (_, _) => Edited();
        enabled.IsCheckedChanged += (_, _) => Edited();
        return row;
    }

    private void Edited()
    {
        if (ErrorText.IsVisible)
            Read();
        Changed?.Invoke();
    }

    private sealed record Row(CheckBox Enabled, TextBox Pattern, TextBox Target, TextBox Port);
}

/// <summary>
/// Leitura de endereços de sites (http ou https).
/// </summary>
public static class SiteAddress
{
    /// <summary>Host da URL em minúsculas, sem o <c>www.</c>; null quando a URL não é http(s).</summary>
    public static string? HostOf(string url)
    {
        if (!TryParse(url, out var uri))
            return null;

        var host = uri.IdnHost.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>Se a URL é https.</summary>
    public static bool IsHttps(string url) => TryParse(url, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Origem (<c>https://site</c>) da URL; null quando não dá.</summary>
    public static string? OriginOf(string url)
    {
        return TryParse(url, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null;
    }

    private static bool TryParse(string url, out Uri uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri!) && (uri!.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
