using System.Diagnostics;
using PellaDex.Host.Update.DBus;

namespace PellaDex.Host.Update;

/// <summary>The Flatpak portal, which updates a sandboxed copy from its repository and starts the
/// newest one.</summary>
internal static class FlatpakPortal
{
    const string Bus = "org.freedesktop.portal.Flatpak";
    const string Path = "/org/freedesktop/portal/Flatpak";
    const string Monitor = "org.freedesktop.portal.Flatpak.UpdateMonitor";

    /// <summary>Whether this copy runs inside a Flatpak sandbox.</summary>
    public static bool Inside => File.Exists(System.IO.Path.Combine(InstallFolder.Root, ".flatpak-info"));

    /// <summary>Asks the portal for an update monitor, has it update, and follows its Progress
    /// signals to the end: status 0 is under way, 1 nothing newer, 2 done, 3 failed.</summary>
    public static async Task UpdateAsync(Action<int> progress, CancellationToken cancel)
    {
        using var bus = await DBusConnection.OpenSessionAsync(cancel).ConfigureAwait(false);
        var reply = await bus.CallAsync(Bus, Path, "org.freedesktop.portal.Flatpak", "CreateUpdateMonitor", cancel, [null]).ConfigureAwait(false);
        if (reply.FirstOrDefault() is not string monitor)
            throw new IOException(Strings.FlatpakNoMonitor);
        await bus.CallAsync(Bus, monitor, Monitor, "Update", cancel, "", null).ConfigureAwait(false);
        while (true)
        {
            var signal = await bus.NextSignalAsync(cancel).ConfigureAwait(false);
            if (signal.Member != "Progress" || signal.Path != monitor || signal.Body.FirstOrDefault() is not Dictionary<string, object> info)
                continue;
            long status = info.GetValueOrDefault("status") is long s ? s : 0;
            switch (status)
            {
                case 0:
                    progress((int)(info.GetValueOrDefault("progress") is long p ? p : 0));
                    break;
                case 1:
                    throw new IOException(Strings.FlatpakNothingNew);
                case 2:
                    progress(100);
                    return;
                default:
                    throw new IOException(Strings.FlatpakFailed);
            }
        }
    }

    /// <summary>Starts the newest installed version of this app with the arguments given.</summary>
    public static bool StartLatest(string[] arguments)
    {
        var start = new ProcessStartInfo("flatpak-spawn") { UseShellExecute = false };
        start.ArgumentList.Add("--latest-version");
        start.ArgumentList.Add(Environment.ProcessPath ?? InstallFolder.Program(AppContext.BaseDirectory));
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return Process.Start(start) is not null;
    }
}
