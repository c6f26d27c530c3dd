/*
 * Checks how SnippetCatalog.Arrange groups snippets and filters them by an optional search text.
 */
using RenveNex.Core.Model;
using RenveNex.Core.Snippets;

namespace RenveNex.Tests.Core;

public class SnippetCatalogTests
{
    private static Snippet Make(string name, string group, string command) => new() { Name = name, Group = group, Command = command };

    [Fact]
    public void Arrange_groups_by_name_with_the_ungrouped_last()
    {
        var groups = SnippetCatalog.Arrange([
            Make("zeta", "", "ls"), Make("beta", "Rede", "ping"), Make("alfa", "rede", "ip a"), Make("x", "Disco", "df")]);

        // "Rede" and "rede" merge into one group named "Rede". The empty group becomes Ungrouped
        // and sorts last.
        Assert.Equal(["Disco", "Rede", SnippetCatalog.Ungrouped], groups.Select(g => g.Name));
        Assert.Equal(["alfa", "beta"], groups[1].Snippets.Select(s => s.Name));
    }

    [Fact]
    public void Search_ignores_accents_and_case_and_needs_every_word()
    {
        var snippets = new[] { Make("Configuração", "Rede", "ip route"), Make("Disco", "", "df -h") };

        Assert.Equal("Configuração", Assert.Single(Assert.Single(SnippetCatalog.Arrange(snippets, "CONFIGURACAO")).Snippets).Name);
        // "configuracao" fits only one snippet and "df" only the other. No snippet fits both
        // words, so nothing is left.
        Assert.Empty(SnippetCatalog.Arrange(snippets, "configuracao df"));
    }
}
