namespace PellaDex.Data.Tables.Tech;

/// <summary>Armor's accessors; BuildableRows' Value3 is MaxHullClass.</summary>
public sealed record Armor(byte MaxHullClass, double StructureMultiplier) : TechDetails;
