/*
 * Integer rectangle; sequential layout keeps the fields X, Y, W and H in that order for interop.
 */
using System.Runtime.InteropServices;

namespace PellaDex.Sdl;

[StructLayout(LayoutKind.Sequential)]
internal struct SdlRect
{
    public int X, Y, W, H;
}
