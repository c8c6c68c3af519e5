using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Render.TrueColor;
namespace PellaDex.Forms.Controls;

/// <summary>
/// Radio button — checking one unchecks the others in the same form
/// with the same <c>GroupName</c>.
/// </summary>
public sealed class RadioButton : CheckBox
{
    /// <summary>Radio buttons of the form sharing this name form one group.</summary>
    public string GroupName { get; set; } = "";

    protected override RgbaImage? On => Theme.RadioOn ?? Theme.CheckOn;
    protected override RgbaImage? Off => Theme.RadioOff ?? Theme.CheckOff;

    protected override void Toggle()
    {
        // Clicking a checked radio does nothing, so a click cannot uncheck it.
        if (IsChecked) return;
        IsChecked = true;
        var form = Form;
        // The group is scoped to the owning form. With no form, no other radio is unchecked.
        // Radios with an empty GroupName form one group.
        foreach (var other in form?.Descendants().OfType<RadioButton>() ?? [])
            if (other != this && other.GroupName == GroupName)
                other.IsChecked = false;
    }
}
