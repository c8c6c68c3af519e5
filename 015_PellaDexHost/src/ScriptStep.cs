using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>One step of a scripted demo: act at a point, or give a command.</summary>
internal readonly record struct ScriptStep(int X, int Y, UiCommand? Command = null);
