using PellaDex.Media.Video;
using PellaDex.Sdl;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PellaDex.Host.Platform;

/// <summary>
/// The libraries the launcher carries itself, with the file name each one
/// actually has on the machine it is running on.
/// </summary>
/// <remarks>
/// SDL is one file, whatever this computer calls it.  ffmpeg is not: Windows
/// puts the major version in the name of every DLL, Linux and macOS inside a
/// chain of links, so each name here is built from the library's own.
/// </remarks>
internal static class NativeLibraries
{
    /// <summary>
    /// This must run before the first native call into either assembly. A second resolver for the
    /// same assembly throws.
    /// </summary>
    public static void Register()
    {
        NativeLibrary.SetDllImportResolver(typeof(Sdl.Sdl).Assembly, ResolveSdl);
        NativeLibrary.SetDllImportResolver(typeof(FfmpegLibraries).Assembly, ResolveFfmpeg);
    }

    private static nint ResolveSdl(string name, Assembly assembly, DllImportSearchPath? searchPath)
        => name == Sdl.Sdl.LibraryName ? Load(SdlFileName()) : 0;

    private static nint ResolveFfmpeg(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Not one of ffmpeg's, so not ours either: the platform's own
        // libraries load under their own names, as they always have.
        if (!FfmpegLibraries.LoadOrder.Contains(name))
            return 0;

        // Without the lock, two threads making their first ffmpeg calls could each load the same
        // library.
        lock (_lock)
        {
            // Dependencies before the library that needs them: the OS resolves
            // a library's own imports by file name, and those resolve to the
            // copy already in memory.
            foreach (var library in FfmpegLibraries.LoadOrder)
            {
                if (!_ffmpeg.ContainsKey(library))
                    _ffmpeg[library] = Load(FfmpegFileName(library));

                // Stops at the requested library, so the ones after it load only when asked for.
                if (library == name)
                    break;
            }

            // The name is in LoadOrder, so the loop has reached and loaded it.
            return _ffmpeg[name];
        }
    }

    private static nint Load(string fileName)
        => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, fileName));

    private static string SdlFileName()
    {
        if (OperatingSystem.IsWindows()) return "SDL3.dll";
        if (OperatingSystem.IsMacOS()) return "libSDL3.0.dylib";
        return "libSDL3.so.0";
    }

    private static string FfmpegFileName(string name)
    {
        var major = FfmpegLibraries.Major(name);
        // With major 61, "avcodec" becomes avcodec-61.dll, libavcodec.61.dylib or
        // libavcodec.so.61.
        if (OperatingSystem.IsWindows()) return $"{name}-{major}.dll";
        if (OperatingSystem.IsMacOS()) return $"lib{name}.{major}.dylib";
        return $"lib{name}.so.{major}";
    }

    private static readonly Dictionary<string, nint> _ffmpeg = [];
    private static readonly Lock _lock = new();
}
