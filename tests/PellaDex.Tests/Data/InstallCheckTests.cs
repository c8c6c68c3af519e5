using PellaDex.Data.Import;
using PellaDex.Data.Install;

namespace PellaDex.Tests.Data;

public class InstallCheckTests
{
    private static TempFolder FakeGame(out string game)
    {
        var root = new TempFolder();
        game = Path.Combine(root.Path, GameInstall.FolderName);
        root.Write(Path.Combine(GameInstall.FolderName, GameInstall.Executable), "not the game");
        // The right size, other bytes.
        root.Write(Path.Combine(GameInstall.FolderName, "Data", "HullData"), new byte[158]);
        return root;
    }

    /// <summary>Resolve takes the game folder or the folder it would be installed in, and nothing else.</summary>
    [Fact]
    public void ResolvesTheGameFolderOrItsParent()
    {
        using var root = FakeGame(out string game);
        Assert.Equal(game, GameInstall.Resolve(game));
        Assert.Equal(game, GameInstall.Resolve(root.Path));
        Assert.Null(GameInstall.Resolve(Path.Combine(game, "Data")));
    }

    /// <summary>Verify lists the files that are missing and those that differ from the GOG build.</summary>
    [Fact]
    public void VerifyListsMissingAndDifferent()
    {
        using var root = FakeGame(out string game);

        var result = GameInstall.Verify(game);

        Assert.False(result.IsGogBuild);
        Assert.Contains("Data/HullData", result.Different);
        Assert.Contains("Data/GameData", result.Missing);
        Assert.DoesNotContain("Data/HullData", result.Missing);
        Assert.StartsWith(string.Format(PellaDex.Data.Strings.VerifyFailed, game), result.Describe());
    }

    /// <summary>An import from a folder that is not the supported build says so, returns false and
    /// leaves the output folder as it was; so does one from a folder with no game.</summary>
    [Fact]
    public void ImportRefusesAnythingButTheGogBuild()
    {
        using var root = FakeGame(out string game);
        using var output = new TempFolder();
        output.Write("old.txt", "kept");
        var log = new StringWriter();

        Assert.False(Importer.Run(game, output.Path, null, log));
        Assert.False(Importer.Run(Path.Combine(game, "Data"), output.Path, null, log));

        Assert.Contains("is not the GOG build", log.ToString());
        Assert.Contains(string.Format(PellaDex.Data.Strings.ImportNoGame, Path.Combine(game, "Data")), log.ToString());
        Assert.Equal(["old.txt"], Directory.GetFiles(output.Path).Select(Path.GetFileName));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(output.Path, "old.txt")));
        Assert.False(Directory.Exists(output.Path + ".importing"));
    }
}
