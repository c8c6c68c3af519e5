using PellaDex.Data;

namespace PellaDex.Tests.Data;

public class DataFilesTests
{
    /// <summary>A mod's file stands over the base folder's, the last-loaded mod's over an earlier
    /// one's; a file nobody has is looked for in the base folder.</summary>
    [Fact]
    public void FirstRootHoldingAFileWins()
    {
        using var base_ = new TempFolder();
        using var early = new TempFolder();
        using var late = new TempFolder();
        base_.Write("original/Sound/a.wav", "base");
        base_.Write("original/Sound/sub/b.wav", "base");
        early.Write("original/Sound/a.wav", "early");
        late.Write("art/main/1.png", "late");
        early.Write("art/main/1.png", "early");

        var files = new DataFiles(base_.Path, [late.Path, early.Path]);

        Assert.Equal(Path.Combine(late.Path, "art", "main", "1.png"), files.Path("art", "main", "1.png"));
        Assert.Equal(0, files.RootIndex("art", "main", "1.png"));
        Assert.Equal(1, files.RootIndex("original", "Sound", "a.wav"));
        Assert.Equal(-1, files.RootIndex("fonts", "x.ttf"));
        Assert.Equal(Path.Combine(base_.Path, "fonts", "x.ttf"), files.Path("fonts", "x.ttf"));
        var sounds = files.FilesUnder(["original", "Sound"]);
        Assert.Equal(["a.wav", "sub/b.wav"], sounds.Keys.Order());
        Assert.Equal("early", File.ReadAllText(sounds["a.wav"]));
    }
}
