using System.Runtime.InteropServices;

namespace PellaDex.Sdl;

/// <summary>
/// Values must equal SDL's numeric event codes, because Type is read straight from the native
/// record.
/// </summary>
public enum EventType : uint
{
    First = 0,
    Quit = 0x100,

    WindowMoved = 0x205,
    WindowResized = 0x206,
    WindowMinimized = 0x209,
    WindowMaximized = 0x20A,
    WindowRestored = 0x20B,
    WindowMouseEnter = 0x20C,
    WindowMouseLeave = 0x20D,
    WindowFocusGained = 0x20E,
    WindowFocusLost = 0x20F,
    WindowCloseRequested = 0x210,
    WindowEnterFullscreen = 0x217,
    WindowLeaveFullscreen = 0x218,

    KeyDown = 0x300,
    KeyUp = 0x301,
    TextInput = 0x303,

    MouseMotion = 0x400,
    MouseButtonDown = 0x401,
    MouseButtonUp = 0x402,
    MouseWheel = 0x403,
}

// Explicit layout matching SDL_Event. Size is 128 bytes.
// Type at offset 0 (uint enum); timestamps at 8 (uint64); fields unioned from 16 onwards.
[StructLayout(LayoutKind.Explicit, Size = 128)]
public struct Event
{
    /// <summary>
    /// Fields from offset 16 overlap, so read only those matching Type. MouseX, WheelY and Key
    /// share offset 28, and MouseY shares offset 32 with KeyMod.
    /// </summary>
    [FieldOffset(0)] public EventType Type;
    [FieldOffset(8)] public ulong Timestamp;

    // SDL_MouseButtonEvent layout:
    //   offset 16: windowID (uint)
    //   offset 20: which   (uint)
    //   offset 24: button  (byte)
    //   offset 25: down    (bool, 1 byte)
    //   offset 26: clicks  (byte)
    //   offset 28: x, y    (float x2)
    [FieldOffset(24)] public byte MouseButton;
    [FieldOffset(26)] public byte MouseClicks;
    [FieldOffset(28)] public float MouseX;
    [FieldOffset(32)] public float MouseY;

    // SDL_MouseWheelEvent: wheel y at offset 28.
    [FieldOffset(28)] public float WheelY;

    // SDL_KeyboardEvent:
    //   offset 16: windowID (uint)
    //   offset 20: which    (uint)
    //   offset 24: scancode (SDL_Scancode, i32)
    //   offset 28: key      (SDL_Keycode, u32)
    //   offset 32: mod      (SDL_Keymod, u16)
    [FieldOffset(32)] public ushort KeyMod;

    /// <summary>
    /// Raw keycode bits; for a mouse event these same bytes hold MouseX.
    /// </summary>
    [FieldOffset(28)] public uint Key;

    // SDL_TextInputEvent: windowID u32 at 16, text ptr at 24.
    [FieldOffset(24)] public nint Text;
}
