using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Controls;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

// Janela "Acerca de": identidade da aplicação, versão e o ambiente de execução. Usa a mesma barra
// de título personalizada das restantes janelas e mostra a versão a partir do assembly, para não
// ser preciso atualizar dois sítios a cada lançamento.
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        var assembly = typeof(AboutWindow).Assembly;
        var product = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product ?? "CYMENEX Connect";
        var company = assembly.GetCustomAttribute<System.Reflection.AssemblyCompanyAttribute>()?.Company ?? "CYMENEX";
        var version = assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        Title = "Acerca do " + product;
        ProductText.Text = product;
        VersionText.Text = "Versão " + version;
        RuntimeText.Text = $"{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
        SystemText.Text = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        DataText.Text = AppPaths.DataDirectory;
        CopyrightText.Text = $"© {DateTime.Now.Year} {company}";

        // Tooltip nos campos mais compridos, que podem aparecer truncados na janela.
        foreach (var field in new TextBlock[] { RuntimeText, SystemText, DataText, CopyrightText })
            ToolTip.SetTip(field, field.Text);
    }

    private string Summary()
    {
        var br = Environment.NewLine;
        var lines = new[]
        {
            ProductText.Text + " " + VersionText.Text,
            "Plataforma: " + RuntimeText.Text,
            "Sistema: " + SystemText.Text,
            "Cofre: " + DataText.Text,
        };
        return string.Join(br, lines);
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        await ClipboardHelper.CopyAsync(this, Summary());
        CopyButton.Content = "Copiado";
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
