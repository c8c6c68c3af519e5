using PellaDex.Audio;
using PellaDex.Data;
using PellaDex.Data.Art;
using PellaDex.Data.Content;
using PellaDex.Data.Import;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui;

/// <summary>The cached read-only files a UI session needs: the tables, the text tables, the
/// picture files and the fonts. A model or a screen asks for a table by name and gets it.</summary>
public sealed class UiAssets
{
    /// <summary>
    /// The string list the hull class names live in; a mod hull's Type is the entry it overrides.
    /// </summary>
    private const int HullClassNames = 20005;
    private readonly string _gameData;
    private readonly Dictionary<int, Palette> _paletteCache = [];
    private readonly Dictionary<ImageSet, PictureLibrary> _pictures = [];
    private readonly string _techData;
    private Dictionary<int, TechRecord>? _techs;

    /// <summary>The sounds a screen plays. Silent when none has been wired.</summary>
    public ISoundPlayer Sound { get; set; } = SilentSound.Instance;

    /// <summary>The mouse pointer the screens share.</summary>
    public MouseCursor Cursor { get; } = new MouseCursor();

    public UiAssets(string dataFolder) : this(new DataFiles(dataFolder))
    {
    }

    /// <summary>Over a resolved file set, so mods and the written strings stand over the run.</summary>
    public UiAssets(DataFiles files)
    {
        Files = files;
        Fonts = new FontLibrary(name => files.Path("fonts", name));
        // The string table must be loaded before the content loop below, which writes its
        // overrides into it.
        Strings = new StringTable(ResourceFile.Load(files.Path("original", "Data", "StrData")));
        Views = ResourceFile.Load(files.Path("original", "Data", "ViewData"));
        _gameData = files.Path("original", "Data", "GameData");
        _techData = files.Path("original", "Data", "TechData");
        Content = ContentPack.Load(files, []);
        foreach (TechContent tech in Content.Techs)
        {
            // A mod's tech name and description go over its string list; where the mod gives
            // none, the entry at 100000 plus its look stands in.
            int list = tech.Record.Base.StringListId;
            int entry = 100000 + tech.Look;
            Strings.Override(list, 0,
                tech.Name ?? Strings.Get(new TextRef(entry, 0)));
            Strings.Override(list, 1,
                tech.Description ?? Strings.Get(new TextRef(entry, 1)));
        }
        // Only named hulls override, so a mod hull without a name keeps the stock class name at
        // its type.
        foreach (HullContent hull in Content.Hulls.Where(h => h.Name != null))
        {
            // The class names, which the hull sheet lists read like the stock ones do.
            Strings.Override(HullClassNames, hull.Type, hull.Name);
        }
    }

    /// <summary>The mods' content, read once.</summary>
    public ContentPack Content { get; }

    /// <summary>The named roots the tables are read from, the originals last; a screen over a mod
    /// reads the mod's text here too.</summary>
    public DataFiles Files { get; }

    /// <summary>
    /// Goes through Pictures, so it is cached, and it is rebuilt after Upscaled changes like the
    /// other sets.
    /// </summary>
    public PictureLibrary MainPictures => Pictures(ImageSet.Main);

    /// <summary>The fonts, by name.</summary>
    public FontLibrary Fonts { get; }

    /// <summary>True when the pictures draw from their 2x upscales where those exist. Setting it
    /// discards the open pictures.</summary>
    public bool Upscaled
    {
        get;
        set
        {
            // A repeated set returns early so the open libraries are kept.
            if (field == value)
            {
                return;
            }

            field = value;
            // The upscale lookup is chosen when a library is built, so every set must be rebuilt
            // to pick up the new value.
            _pictures.Clear();
        }
    }

    /// <summary>The pictures of one folder, by id; a classic set these 2x upscales shadow when on.</summary>
    public PictureLibrary Pictures(ImageSet set)
    {
        if (!_pictures.TryGetValue(set, out PictureLibrary? library))
        {
            // The folder is the set's name in lower case, so ImageSet.Main reads from "main".
            string folder = set.ToString().ToLowerInvariant();
            DataFiles files = Files;
            library = new PictureLibrary(
                id => files.RootIndex("art", folder, id + ".png") >= 0
                    ? files.Path("art", folder, id + ".png")
                    : null,
                Upscaled
                    ? id =>
                    {
                        int picture = files.RootIndex("art", folder, id + ".png");
                        int upscale = files.RootIndex("art2x", folder, id + ".png");
                        // The roots are ordered with the originals last, so a lower index wins. An
                        // upscale is used only from the picture's own root or one above it. With a
                        // mod's picture at root 0 and an upscale only in the originals at root 2,
                        // the mod's classic picture is drawn. With no classic picture (index -1),
                        // no upscale is ever used.
                        return upscale >= 0 && upscale <= picture
                            ? files.Path("art2x", folder, id + ".png")
                            : null;
                    }
                    : null);
            _pictures[set] = library;
        }

        return library;
    }

    /// <summary>
    /// The NULL-TERMINATED_STRING text tables.
    /// </summary>
    public StringTable Strings
    {
        get;
    }
    /// <summary>The VIEW and CONTROL-VIEW screen layouts.</summary>
    public ResourceFile Views
    {
        get;
    }

    /// <summary>A TECH record: the chain's cost formula, its icon, delays and the effects it grants.</summary>
    public TechRecord? Tech(int id)
    {
        // Built on the first call: the whole file is parsed once and then the mod records are laid
        // over it.
        if (_techs == null)
        {
            ResourceFile file = ResourceFile.Load(_techData);
            _techs = file.Entries(ResourceType.Tech).ToDictionary(
                e => e.Id,
                e => TechRecord.Parse(file.Get(ResourceType.Tech, e.Id).Span));
            // The mod's technologies: an id it shares with the originals is its own record.
            foreach (TechContent tech in Content.Techs)
            {
                // The indexer replaces a stock id and adds a new one.
                _techs[tech.Id] = tech.Record;
            }
        }

        // An unknown id gives null.
        return _techs.GetValueOrDefault(id);
    }

    /// <summary>The stock species, by the templates the game was installed with.</summary>
    public IReadOnlyList<RaceTemplate> LoadStockSpecies()
    {
        // Not cached: each call loads the file and parses every template again.
        ResourceFile file = ResourceFile.Load(_gameData);
        // Every template gets the same default name and description.
        string name = Strings.Get(new TextRef(RaceTemplate.DefaultNameString.Table, RaceTemplate.DefaultNameString.Entry));
        string description = Strings.Get(new TextRef(
            RaceTemplate.DefaultDescriptionString.Table,
            RaceTemplate.DefaultDescriptionString.Entry));
        return file.Entries(ResourceType.Race)
            .Select(e => RaceTemplate.Parse(file.Get(ResourceType.Race, e.Id).Span, name, description))
            .ToList();
    }

    /// <summary>A palette by index, read once from its JASC file.</summary>
    public Palette Palette(int index)
    {
        if (!_paletteCache.TryGetValue(index, out Palette palette))
        {
            // Index n reads file 1000+n, so index 3 reads "1003.pal". A missing file throws before
            // anything is cached, so the next call tries again.
            palette = JascPalette.Parse(File.ReadAllText(Files.Path("palettes", (1000 + index) + ".pal")));
            _paletteCache[index] = palette;
        }

        return palette;
    }
}
