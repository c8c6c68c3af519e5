using System.Runtime.InteropServices;
using PellaDex.Audio;
using PellaDex.Data;
using PellaDex.Modding;
using PellaDex.Render;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>The mod stack the host is running, and everything built from it.</summary>
internal sealed class ModRuntime
{
    private ModRuntime(ModHost mods, DataFiles files)
    {
        Mods = mods;
        Files = files;
        // Assets and the mixer are built from the same data files as the launcher.
        Assets = new UiAssets(files);
        Mixer = SoundFiles.Load(files);

        Launcher = new GameLauncher(files, mods);
    }

    public ModHost Mods { get; }
    public DataFiles Files { get; }
    public UiAssets Assets { get; }
    public Mixer Mixer { get; }
    public GameLauncher Launcher { get; }
    /// <summary>
    /// Order is fixed: mod errors, then mod messages, then the launcher's content errors.
    /// </summary>
    public IEnumerable<string> Problems => Mods.Errors.Concat(Mods.Messages).Concat(Launcher.ContentErrors);

    /// <summary>Load the enabled mods from the mod folders and build on them.</summary>
    public static ModRuntime Own(string dataFolder, IReadOnlyList<string> modsFolders, IReadOnlyList<string> enabled)
        => Start(ModHost.Load(modsFolders, enabled), dataFolder);

    /// <summary>Borrow somebody else's stack — a saved game's, say.</summary>
    public static ModRuntime ForKeys(string dataFolder, IReadOnlyList<string> modsFolders, IReadOnlyList<ModKey> keys, out IReadOnlyList<ModKey> missing)
        => Start(ModHost.Load(modsFolders, keys, out missing), dataFolder);

    private static ModRuntime Start(ModHost mods, string dataFolder)
    {
        var runtime = new ModRuntime(mods, mods.Data(dataFolder));

        // Tables is read only for its effect and the value is dropped. With no mods loaded the
        // read is left until something asks for it.
        if (mods.Mods.Count > 0)
        {
            _ = runtime.Launcher.Tables;
        }

        return runtime;
    }
}
