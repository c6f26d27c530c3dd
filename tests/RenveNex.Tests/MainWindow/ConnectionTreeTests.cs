/*
 * Checks the sidebar model on plain in-memory vault documents, with no window involved.
 * ConnectionTree.Build turns groups and connections into a folder tree. Search filters connections
 * by words. Recent and ClearRecent read and reset the last-connected times.
 */
using RenveNex.Core.Model;

namespace RenveNex.Tests.MainWindow;

public class ConnectionTreeTests
{
    [Fact]
    public void Build_nests_folders_by_name_and_keeps_an_orphan_folder_at_the_top()
    {
        var top = new ConnectionGroup { Name = "Clientes" };
        var inner = new ConnectionGroup { Name = "Alfa", ParentId = top.Id };
        // The parent Id is a fresh Guid that no group carries, so this folder's parent can't be
        // found; the assertion expects Build to keep it as a root anyway.
        var orphan = new ConnectionGroup { Name = "Antiga", ParentId = Guid.NewGuid() };
        // The child is listed before its parent, so the nesting can't depend on the order of
        // Groups.
        var document = new VaultDocument { Groups = [inner, top, orphan] };
        document.Connections.Add(new Connection { Name = "web", GroupId = inner.Id });

        var roots = ConnectionTree.Build(document);

        // The roots come back ordered by name, Antiga before Clientes, whatever their order in
        // Groups.
        Assert.Equal(["Antiga", "Clientes"], roots.Select(r => r.Group.Name));
        Assert.Equal("web", Assert.Single(Assert.Single(roots[1].Children).Connections).Name);
    }

    [Fact]
    public void Search_needs_every_word_in_any_field_ignoring_accents()
    {
        var document = new VaultDocument
        {
            Connections = [new Connection { Name = "Produção", Host = "db.local" }, new Connection { Name = "Teste", Host = "db.local" }],
        };

        // Case and accents are ignored, so "producao" matches the name Produção and "DB" matches
        // the host. Teste matches only "DB", and every word must match, so it is left out.
        Assert.Equal("Produção", Assert.Single(ConnectionTree.Search(document, "producao DB")).Name);
    }

    [Fact]
    public void Recent_is_newest_first_up_to_the_count_and_clearing_says_whether_there_was_any()
    {
        var now = DateTimeOffset.UtcNow;
        var document = new VaultDocument
        {
            Connections = [
                new Connection { Name = "a", LastConnectedUtc = now.AddHours(-2) },
                new Connection { Name = "b", LastConnectedUtc = now },
                new Connection { Name = "c", LastConnectedUtc = now.AddHours(-1) },
                new Connection { Name = "nunca" }],
        };

        // Only three connections have a time. With a count of 2, b and then c are kept; a and the
        // never-connected one are dropped.
        Assert.Equal(["b", "c"], ConnectionTree.Recent(document, 2).Select(c => c.Name));
        Assert.True(ConnectionTree.ClearRecent(document));
        // A second clear returns false because no time is left to reset.
        Assert.False(ConnectionTree.ClearRecent(document));
        Assert.Empty(ConnectionTree.Recent(document, 5));
    }
}
