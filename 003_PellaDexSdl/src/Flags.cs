/*
 * Two bit-flag enums, one for windows and one for initialization; members combine with bitwise OR.
 */
namespace PellaDex.Sdl;

[Flags]
public enum WindowFlags : ulong
{
    None = 0,
    Fullscreen = 1UL << 0,
    OpenGL = 1UL << 1,
    Hidden = 1UL << 3,
    Borderless = 1UL << 4,
    Resizable = 1UL << 5,
    /// <summary>
    /// Declaration order is not bit order: bits 29, 13 and 28 appear out of sequence.
    /// </summary>
    Metal = 1UL << 29,
    HighPixelDensity = 1UL << 13,
    Vulkan = 1UL << 28,
}

[Flags]
public enum InitFlags : uint
{
    None = 0,
    Audio = 0x0000_0010,
    Video = 0x0000_0020,
    Joystick = 0x0000_0200,
    Haptic = 0x0000_1000,
    Gamepad = 0x0000_2000,
    Events = 0x0000_4000,
    Sensor = 0x0000_8000,
    Camera = 0x0001_0000,
}
