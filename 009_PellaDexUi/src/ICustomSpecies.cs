namespace PellaDex.Ui;

/// <summary>The player's own species, loaded and saved.</summary>
public interface ICustomSpecies
{
    /// <summary>
    /// Both calls handle the whole list at once.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<PellaDex.Data.Tables.RaceTemplate> Load();
    void Save(System.Collections.Generic.IReadOnlyList<PellaDex.Data.Tables.RaceTemplate> species);
}
