using System.Reflection;

namespace PellaDex.Host.Update;

/// <summary>The version of this copy, as the build stamped it.</summary>
internal static class AppVersion
{
    public static ReleaseVersion Current { get; } = ReleaseVersion.Parse(typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]) ?? new(0, 0, 0);
}
