namespace PellaDex.Data.Resources;

/// <summary>The kind of a resource in a container, named by four ASCII characters the way the
/// container's type table writes it.</summary>
public readonly record struct ResourceType
{
    public static readonly ResourceType Palette = new("PALT");
    public static readonly ResourceType Picture = new("PICT");
    public static readonly ResourceType StringList = new("STRL");
    public static readonly ResourceType View = new("VIEW");
    public static readonly ResourceType Tech = new("TECH");
    public static readonly ResourceType Race = new("RACE");
    public static readonly ResourceType Hull = new("HULL");

    public ResourceType(string name)
    {
        if (name.Length != 4 || !System.Text.Ascii.IsValid(name))
            throw new ArgumentException(string.Format(Strings.BadTypeName, name), nameof(name));
        Name = name;
    }

    /// <summary>The four characters, as they stand in the file.</summary>
    public string Name { get; }

    public override string ToString() => Name;
}
