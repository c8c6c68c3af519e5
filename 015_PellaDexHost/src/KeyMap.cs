/*
 * Turns an SDL keycode and modifier mask into the screens' portable keys and commands; ToUiKey
 * covers editing and navigation keys, ToCommand covers shortcuts, and a caller can ask both about
 * the same key.
 */
using PellaDex.Ui;
using static PellaDex.Ui.UiCommand;
using static PellaDex.Ui.UiKey;

namespace PellaDex.Host;

/// <summary>
/// Maps SDL's keycodes onto the screens' portable <see cref="UiKey"/> and <see cref="UiCommand"/> values.
/// </summary>
internal static class KeyMap
{
    /// <summary>
    /// Returns null for any key not listed; the main and keypad Enter keys both give Return.
    /// </summary>
    public static UiKey? ToUiKey(uint key)
        => key switch
        {
            Sdl.Sdl.KeyLeft => Left,
            Sdl.Sdl.KeyRight => Right,
            Sdl.Sdl.KeyUp => Up,
            Sdl.Sdl.KeyDown => Down,
            Sdl.Sdl.KeyHome => Home,
            Sdl.Sdl.KeyEnd => End,
            Sdl.Sdl.KeyBackspace => Backspace,
            Sdl.Sdl.KeyDelete => Delete,
            Sdl.Sdl.KeyReturn or Sdl.Sdl.KeyPadEnter => Return,
            Sdl.Sdl.KeyTab => Tab,
            Sdl.Sdl.KeyEscape => Escape,
            _ => null,
        };

    /// <summary>
    /// Alt is tested before Ctrl, so a key held with both counts only as an Alt shortcut; with
    /// either held, an unlisted key gives null instead of falling through to the plain bindings.
    /// </summary>
    public static UiCommand? ToCommand(uint key, ushort mod)
    {
        if ((mod & Sdl.Sdl.ModAlt) != 0)
        {
            return key switch
            {
                'n' => NewGame,
                'x' => Quit,
                _ => null,
            };
        }

        if ((mod & Sdl.Sdl.ModCtrl) != 0)
        {
            // The three keycodes that pick Bridge, SectorDisplay and Research without a modifier
            // pick the quick save and load commands here.
            return key switch
            {
                1073741882 => QuickSave,
                1073741883 => QuickLoad,
                1073741884 => LoadAutoSave,
                _ => null,
            };
        }

        // Escape (27) becomes GameOptions here, while ToUiKey also maps it to Escape; one key can give
        // both.
        return key switch
        {
            1073741882 => Bridge,
            1073741883 => SectorDisplay,
            1073741884 => Research,
            1073741885 => FleetCommand,
            1073741886 => DomesticPolicy,
            1073741887 => ForeignAffairs,
            1073741888 => PlanetarySurface,
            1073741889 => ShipDesign,
            1073741890 => GameOptions,
            '-' or 1073741891 => SlowDown,
            '=' or 1073741892 => SpeedUp,
            '\\' or 1073741893 => Pause,
            Sdl.Sdl.KeyEscape => GameOptions,
            '`' => UiCommand.Console,
            _ => null,
        };
    }
}
