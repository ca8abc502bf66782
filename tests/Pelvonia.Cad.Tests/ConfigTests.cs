using Pelvonia.Cad.Panel.UI;
using Pelvonia.Cad.Panel.Utilities;
using Xunit;

namespace Pelvonia.Cad.Tests;

public class ConfigTests
{
    // A repository's pelvonia.conf: a multi-line list with mandatory marks, blocks as SaveBlockToPelvoniaConf writes them.
    private const string RepoConf = """
        [general]
        dwg_blocks_path = /blocks

        [dwg]
        component_identification_block_attributes = [*Name, *Number, Id]
        component_link_block_attributes = [
            *codeName,
            codeId
        ]

        TITLE_A3 = [component_identification_block], [
            Name=DRAWING_NAME,
            Number=DRAWING_NO
        ]

        BOQ_ROW = [component_link_block], [
            codeName=PART,
            codeId=ID
        ]

        [xdata]
        static_attribute_keys = [PART_NUMBER,
            WEIGHT]

        [attribute_definitions]
        OTHER_INFO = Other information
        """;

    [Fact]
    public void Parser_reads_blocks_mappings_and_static_keys_of_a_repository()
    {
        var repo = TempUserFolders.NewFolder();
        // Written into the folder before parsing, as a repository would hold it.
        File.WriteAllText(Path.Combine(repo, "pelvonia.conf"), RepoConf);

        var conf = PelvoniaConfParser.LoadPelvoniaConf(repo, isLoggedIn: true);

        Assert.Equal(new[] { "TITLE_A3" }, conf.IdentificationBlockNames);
        Assert.Equal(new[] { "BOQ_ROW" }, conf.LinkBlockNames);
        // Built as BLOCK@TAG from TITLE_A3's Name=DRAWING_NAME; Number is not used here.
        Assert.Equal(new[] { "TITLE_A3@DRAWING_NAME" }, conf.ComponentNameBlockMappings);
        var link = Assert.Single(conf.TargetComponentMappings);
        Assert.Equal(("BOQ_ROW", "PART"), (link.BlockName, link.NameAttributeTag));
        // A list may run over several lines.
        Assert.Equal(new[] { "PART_NUMBER", "WEIGHT" }, conf.StaticAttributeKeys);
        Assert.Equal(new[] { "OTHER_INFO" }, conf.AttributeDefinitions.Keys);

        // The block is looked up case-insensitively, and keys come without the "*" mark: 2
        // mappings.
        var mappings = PelvoniaConfParser.GetBlockMappings(repo, "title_a3");
        Assert.Equal("DRAWING_NO", mappings["Number"]);
        Assert.Equal(2, mappings.Count);
        // A key that is not a block gives no mappings.
        Assert.Empty(PelvoniaConfParser.GetBlockMappings(repo, "component_link_block_attributes"));
    }

    [Fact]
    public void Embedded_default_is_copied_only_when_not_logged_in()
    {
        var offline = TempUserFolders.NewFolder();
        // Not logged in: the embedded default is copied into the folder and is then the active
        // file.
        var conf = PelvoniaConfParser.LoadPelvoniaConf(offline, isLoggedIn: false);

        var path = Path.Combine(offline, "pelvonia.conf");
        Assert.Equal(path, PelvoniaConfParser.GetActivePelvoniaConfPath(offline, false));
        Assert.Equal(EmbeddedResourceHelper.GetDefaultConfigContent(), File.ReadAllText(path));
        Assert.Equal(new[] { "PELVONIA_IDENTIFICATION" }, conf.IdentificationBlockNames);
        Assert.Equal(new[] { "PELVONIA_IDENTIFICATION@NAME" }, conf.ComponentNameBlockMappings);
        Assert.Equal("CODE_NAME", Assert.Single(conf.TargetComponentMappings).NameAttributeTag);
        Assert.Equal(new[] { "OTHER_INFO", "OTHER_DATA" }, conf.AttributeDefinitions.Keys);

        var online = TempUserFolders.NewFolder();
        // Logged in with no file: empty configuration, no active path, and no file is created.
        Assert.Empty(PelvoniaConfParser.LoadPelvoniaConf(online, isLoggedIn: true).IdentificationBlockNames);
        Assert.Null(PelvoniaConfParser.GetActivePelvoniaConfPath(online, true));
        Assert.False(File.Exists(Path.Combine(online, "pelvonia.conf")));
    }
}
