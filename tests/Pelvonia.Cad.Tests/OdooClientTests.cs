using System.Text;
using SyroMex;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>OdooJsonRpcClient against the Odoo stand-in and its seed data.</summary>
[Collection("Odoo")]
public sealed class OdooClientTests(OdooFixture f)
{
    private const string Db = OdooFixture.Db, Pw = OdooFixture.Password;
    private OdooJsonRpcClient C => f.Client;

    [Fact]
    public async Task Login_GivesUid_WrongPasswordIsRefused()
    {
        Assert.Equal(2, await C.LoginAsync(Db, OdooFixture.User, Pw));
        await Assert.ThrowsAsync<InvalidOperationException>(() => C.LoginAsync(Db, OdooFixture.User, "wrong"));
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => C.GetRepositoriesAsync(Db, f.Uid, "wrong"));
        Assert.Equal("Access Denied", denied.Message);
        var me = await C.GetUserIdentityAsync(Db, f.Uid, Pw, f.Uid);
        Assert.Equal(("designer", "ana.designer@pelvonia.example"), (me!.Login, me.Email));
    }

    [Fact]
    public async Task Databases_AreListed() => Assert.Equal(["pelvonia"], await C.GetDatabasesAsync());

    [Fact]
    public async Task Repositories_Active_ById_AndCreatedUnderSubcode()
    {
        var repos = await C.GetRepositoriesAsync(Db, f.Uid, Pw);
        Assert.Equal("2401-01 Hall A", repos.Single(r => r.Id == 1).SubcodeId![1]?.ToString());
        Assert.Null(repos.Single(r => r.RepoName == "sandbox").SubcodeId); // Odoo's false
        Assert.DoesNotContain(repos, r => r.RepoName == "archive");
        Assert.Null(await C.GetRepositoryByIdAsync(Db, f.Uid, Pw, 999));

        var id = await C.CreateRepositoryAsync(Db, f.Uid, Pw, 1, " welds ", "Weld details");
        var created = await C.GetRepositoryByIdAsync(Db, f.Uid, Pw, id);
        Assert.Equal(("welds", "2401-01 Hall A/welds"), (created!.RepoName, created.RepositoryFullName));
    }

    [Fact]
    public async Task Subcodes_ActiveOnlyOrAll()
    {
        Assert.Equal(["01", "02"], (await C.GetSubcodesAsync(Db, f.Uid, Pw)).Select(s => s.Subcode));
        var old = (await C.GetSubcodesAsync(Db, f.Uid, Pw, activeOnly: false)).Single(s => s.Id == 3);
        Assert.Equal(("2301-05 Old office", null), (old.Name, old.Subcode));
    }

    [Fact]
    public async Task Components_OfOneRepository()
    {
        var comps = await C.SearchReadComponentsAsync(Db, f.Uid, Pw, 2);
        Assert.Equal(["DOOR-900", "BEAM-HEA200", "DOOR-800"], comps.Select(c => c.Name));
        Assert.Equal((true, "beam", "m"), (comps[1].Active, comps[1].ComponentType, comps[1].UnitName));
        Assert.Equal((false, ""), (comps[2].Active, comps[2].ComponentRevisionNumber));
    }

    [Fact]
    public async Task FilesAndAttachments_OfOneRepository()
    {
        var files = await C.GetRepositoryFilesAsync(Db, f.Uid, Pw, 2);
        Assert.Equal(["door-900.dwg", "beam-hea200.dwg", "beam-hea200.pdf"], files.Select(x => x.Name));
        var atts = await C.GetAttachmentsAsync(Db, f.Uid, Pw, files.Select(x => x.FileAttachment[0]).ToList());
        Assert.Equal(3, atts.Count);
        Assert.Equal("door 900 drawing", Encoding.UTF8.GetString(Convert.FromBase64String(atts[0].Datas!)));
    }

    [Fact]
    public async Task ActiveDwgRepresentation_AndBoq_OfAComponent()
    {
        Assert.Equal("beam-hea200.dwg", (await C.GetActiveComponentRepresentationFileAsync(Db, f.Uid, Pw, 2, "beam-hea200"))!.Name);
        Assert.Null(await C.GetActiveComponentRepresentationFileAsync(Db, f.Uid, Pw, 2, "DOOR-800")); // its file is inactive
        Assert.Null(await C.GetActiveComponentRepresentationFileAsync(Db, f.Uid, Pw, 1, "DOOR-900")); // other repository
        Assert.Null(await C.GetActiveComponentRepresentationFileAsync(Db, f.Uid, Pw, 2, "BEAM_HEA200")); // _ is no wildcard

        var boq = await C.GetComponentBoqAsync(Db, f.Uid, Pw, 2, "DOOR-900");
        Assert.Equal([("HINGE-H1", 3m, "pcs"), ("HANDLE-L", 1m, "pcs")], boq.Select(l => (l.ComponentName, l.Quantity, l.Unit)));
        Assert.Equal(2.5m, (await C.GetComponentBoqAsync(Db, f.Uid, Pw, 2, "BEAM-HEA200")).Single().Quantity); // quantity as text
        Assert.Empty(await C.GetComponentBoqAsync(Db, f.Uid, Pw, 1, "COLUMN-C1")); // no target components
    }

    [Fact]
    public async Task ComponentNameCheck_LooksAtActiveFilesOnly()
    {
        var hit = await C.CheckComponentNameAsync(Db, f.Uid, Pw, 2, " door-900 ");
        Assert.Equal((true, "door-900.dwg", "/doors"), (hit.Exists, hit.FileName, hit.FilePath));
        Assert.False((await C.CheckComponentNameAsync(Db, f.Uid, Pw, 2, "DOOR-800")).Exists);
        Assert.False((await C.CheckComponentNameAsync(Db, f.Uid, Pw, 2, "WINDOW-1")).Exists);
        await Assert.ThrowsAsync<InvalidOperationException>(() => C.CheckComponentNameAsync(Db, f.Uid, "wrong", 2, "DOOR-900"));
    }

    [Fact]
    public async Task FileUpload_LinksAttachment_ThenDeactivates()
    {
        var fileId = await C.CreateRepositoryFileAsync(Db, f.Uid, Pw, 4, "", "note.txt", "txt");
        var attId = await C.CreateAttachmentAsync(Db, f.Uid, Pw, "note.txt", "aGVsbG8=", "text/plain", "pelvonia.repository.files", fileId);
        await C.LinkAttachmentToRepositoryFileAsync(Db, f.Uid, Pw, fileId, attId);
        var file = await C.GetRepositoryFileByIdAsync(Db, f.Uid, Pw, fileId);
        Assert.Equal([attId], file!.FileAttachment);
        Assert.Equal("aGVsbG8=", (await C.GetAttachmentsAsync(Db, f.Uid, Pw, file.FileAttachment)).Single().Datas);

        await C.DeactivateRepositoryFilesAsync(Db, f.Uid, Pw, [fileId]);
        Assert.DoesNotContain(await C.GetRepositoryFilesAsync(Db, f.Uid, Pw, 4), x => x.Id == fileId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => C.LinkAttachmentToRepositoryFileAsync(Db, f.Uid, Pw, 9999, attId));
    }

    [Fact]
    public async Task SessionCookie_GivesGitAccess_RefusedWithoutIt()
    {
        var cookie = await C.GetSessionCookieAsync(Db, OdooFixture.User, Pw);
        var access = await C.GetGitAccessAsync(1, cookie);
        Assert.Equal((f.Server.BaseUrl + "/git/1.git", "designer", "master"), (access.GitUrl, access.Username, access.Branch));
        Assert.False(string.IsNullOrEmpty(access.Token));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => C.GetGitAccessAsync(999, cookie));
        Assert.Equal("Repository 999 not found.", missing.Message);

        using var stranger = new OdooJsonRpcClient(f.Server.BaseUrl); // no cookie of its own
        await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.GetGitAccessAsync(1, "session_id=forged"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.GetSessionCookieAsync(Db, OdooFixture.User, "wrong"));
    }
}
