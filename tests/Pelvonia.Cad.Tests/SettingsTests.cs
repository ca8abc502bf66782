/*
 * Checks the settings store, which saves to settings.json under the temp HOME. Values written
 * through its save and update calls read back, and the repository path comes from root, subcode
 * and name or falls back to the id. Block choices are kept per repository id, the stored password
 * expires with age, and BricsCAD shutdown records the palette as closed.
 */
using Pelvonia.Cad.Panel.CadConnectors.Bricscad;
using Pelvonia.Cad.Panel.UI;
using Xunit;

namespace Pelvonia.Cad.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_survive_a_reload_from_the_user_settings_file()
    {
        PelvoniaCadSettingsStore.SaveConnectionSettings("odoo.example:8069", "main", "anna");
        PelvoniaCadSettingsStore.Update(s =>
        {
            s.FolderRoot = "/work/repos";
            s.ActiveRepoId = 7;
            s.ActiveRepoName = "bridge";
            s.ActiveRepoSubcodeName = "S01";
            s.LibraryRepoId = 3;
        });
        PelvoniaCadSettingsStore.SetPaletteWasOpen(true);

        Assert.True(File.Exists(Path.Combine(TempUserFolders.Home, ".config", "Pelvonia.Cad", "settings.json")));
        Assert.Equal("anna", PelvoniaCadSettingsStore.GetUsername());
        Assert.Equal("odoo.example:8069", PelvoniaCadSettingsStore.GetUrl());
        Assert.Equal(3, PelvoniaCadSettingsStore.GetLibraryRepoId());
        Assert.True(PelvoniaCadSettingsStore.GetPaletteWasOpen());
        // The path is root, then subcode, then repository name: /work/repos/S01/bridge.
        Assert.Equal(Path.Combine("/work/repos", "S01", "bridge"), PelvoniaCadSettingsStore.GetCurrentRepositoryPath());
    }

    [Fact]
    public void Repository_path_falls_back_to_the_id_and_needs_an_active_repository()
    {
        // With the null and whitespace-only arguments, neither adds a segment, and the id 12
        // becomes the last one: /r/12.
        Assert.Equal(Path.Combine("/r", "12"), PelvoniaCadSettingsStore.BuildRepositoryPath("/r", null, " ", 12));
        // An ActiveRepoId of 0 counts as no active repository, so no path is built even though
        // FolderRoot is set.
        PelvoniaCadSettingsStore.Update(s => { s.FolderRoot = "/r"; s.ActiveRepoId = 0; });
        Assert.Null(PelvoniaCadSettingsStore.GetCurrentRepositoryPath());
    }

    [Fact]
    public void Block_selection_is_kept_per_repository()
    {
        PelvoniaCadSettingsStore.SaveRepoBlockSelection(1, "TITLE_A3", "BOQ_ROW");
        PelvoniaCadSettingsStore.SaveRepoBlockSelection(2, "TITLE_A1", null);

        Assert.Equal("BOQ_ROW", PelvoniaCadSettingsStore.GetRepoBlockSelection(1)?.LinkBlock);
        Assert.Equal("TITLE_A1", PelvoniaCadSettingsStore.GetRepoBlockSelection(2)?.IdentificationBlock);
        // An id with no saved selection gives null.
        Assert.Null(PelvoniaCadSettingsStore.GetRepoBlockSelection(99));
    }

    [Fact]
    public void Stored_password_expires_after_max_age_until_its_timestamp_is_renewed()
    {
        PelvoniaCadSettingsStore.SaveEncryptedPassword("c2VjcmV0");
        Assert.Equal("c2VjcmV0", PelvoniaCadSettingsStore.GetEncryptedPassword(7));

        // Backdating the timestamp eight days, beyond the max age of 7 passed in, makes the read
        // return null without clearing the value, as the renewal below shows.
        PelvoniaCadSettingsStore.Update(s => s.CredentialsTimestampUtc = DateTime.UtcNow.AddDays(-8));
        Assert.Null(PelvoniaCadSettingsStore.GetEncryptedPassword(7));

        PelvoniaCadSettingsStore.UpdateCredentialsTimestamp();
        Assert.Equal("c2VjcmV0", PelvoniaCadSettingsStore.GetEncryptedPassword(7));

        PelvoniaCadSettingsStore.ClearCredentials();
        Assert.Null(PelvoniaCadSettingsStore.GetEncryptedPassword(7));
    }

    [Fact]
    public void Shutdown_saves_the_closed_palette_so_a_reload_does_not_reopen_it()
    {
        PelvoniaCadSettingsStore.SetPaletteWasOpen(true);

        // Terminate must store the palette as closed even though it was marked open.
        new BricscadCadApp().Terminate();

        Assert.False(PelvoniaCadSettingsStore.GetPaletteWasOpen());
    }
}
