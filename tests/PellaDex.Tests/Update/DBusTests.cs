/*
 * Checks the D-Bus wire code against hex captures. Call has to produce the captured
 * CreateUpdateMonitor message byte for byte, and DBusMessage.Read has to parse a method return, an
 * error and a signal into kind, serials, header fields and body. The signal constants and the
 * monitor path are internal so other test code in the assembly can use them, as PortalBus does
 * with Monitor.
 */
using PellaDex.Host.Update.DBus;

namespace PellaDex.Tests.Update;

/// <summary>The D-Bus messages the Flatpak portal path writes and reads, against bytes a real
/// dbus-daemon took and sent (caught with dbus-monitor --pcap on a private session bus).</summary>
public sealed class DBusTests
{
    /// <summary>The portal's CreateUpdateMonitor call with serial 3, as the daemon took it and passed
    /// it on (adding only its sender field).</summary>
    const string CreateUpdateMonitor = "6c0100010800000003000000a300000001016f001f0000002f6f72672f667265656465736b746f702f706f7274616c2f"
        + "466c617470616b00020173001e0000006f72672e667265656465736b746f702e706f7274616c2e466c617470616b0000"
        + "03017300130000004372656174655570646174654d6f6e69746f720000000000060173001e0000006f72672e66726565"
        + "6465736b746f702e706f7274616c2e466c617470616b00000801670005617b73767d0000000000000000000000000000";

    /// <summary>The daemon's answer to Hello (serial 1): the connection's name.</summary>
    const string HelloReply = "6c02010109000000010000003d00000006017300040000003a312e310000000005017500010000000801670001730000"
        + "07017300140000006f72672e667265656465736b746f702e4442757300000000040000003a312e3100";

    /// <summary>The daemon's error answer to serial 3, sent to a portal nobody provides.</summary>
    const string ServiceUnknown = "6c03010153000000040000007500000006017300040000003a312e310000000004017300290000006f72672e66726565"
        + "6465736b746f702e444275732e4572726f722e53657276696365556e6b6e6f776e000000000000000501750003000000"
        + "080167000173000007017300140000006f72672e667265656465736b746f702e44427573000000004e00000054686520"
        + "6e616d65206f72672e667265656465736b746f702e706f7274616c2e466c617470616b20776173206e6f742070726f76"
        + "6964656420627920616e79202e736572766963652066696c657300";

    /// <summary>An update monitor's Progress signals sent to :1.1: 45% under way, then done.</summary>
    internal const string Progress45 = "6c0401015c00000002000000c500000001016f003b0000002f6f72672f667265656465736b746f702f706f7274616c2f"
        + "466c617470616b2f7570646174655f6d6f6e69746f722f315f312f70656c6c616465780000000000020173002c000000"
        + "6f72672e667265656465736b746f702e706f7274616c2e466c617470616b2e5570646174654d6f6e69746f7200000000"
        + "06017300040000003a312e31000000000801670005617b73767d000000000000030173000800000050726f6772657373"
        + "000000000000000007017300040000003a312e32000000005400000000000000050000006e5f6f707300017500000000"
        + "0100000000000000020000006f70000175000000010000000800000070726f6772657373000175002d00000000000000"
        + "0600000073746174757300017500000000000000";

    /// <summary>
    /// The second signal of the pair described on Progress45, the one sent once the work is done.
    /// </summary>
    internal const string ProgressDone = "6c0401015c00000002000000c500000001016f003b0000002f6f72672f667265656465736b746f702f706f7274616c2f"
        + "466c617470616b2f7570646174655f6d6f6e69746f722f315f312f70656c6c616465780000000000020173002c000000"
        + "6f72672e667265656465736b746f702e706f7274616c2e466c617470616b2e5570646174654d6f6e69746f7200000000"
        + "06017300040000003a312e31000000000801670005617b73767d000000000000030173000800000050726f6772657373"
        + "000000000000000007017300040000003a312e33000000005400000000000000050000006e5f6f707300017500000000"
        + "0100000000000000020000006f70000175000000010000000800000070726f6772657373000175006400000000000000"
        + "0600000073746174757300017500000002000000";

    /// <summary>
    /// PortalBus hands this path back from CreateUpdateMonitor, and the Progress45 signal's path is
    /// asserted equal to it, so the returned monitor and the signals line up.
    /// </summary>
    internal const string Monitor = "/org/freedesktop/portal/Flatpak/update_monitor/1_1/pelladex";

    [Fact]
    public void A_call_is_written_as_the_bus_daemon_takes_it()
    {
        // The serial is part of the bytes compared, so it must be 3, the serial in the captured
        // call.
        var bytes = DBusConnection.Call(3, "org.freedesktop.portal.Flatpak", "/org/freedesktop/portal/Flatpak",
            "org.freedesktop.portal.Flatpak", "CreateUpdateMonitor", [null]);
        // ToHexStringLower yields lowercase digits to match how the constants are written;
        // uppercase output would fail the string comparison.
        Assert.Equal(CreateUpdateMonitor, Convert.ToHexStringLower(bytes));
    }

    [Fact]
    public void Replies_errors_and_signals_are_read_as_the_bus_daemon_sent_them()
    {
        var hello = DBusMessage.Read(Convert.FromHexString(HelloReply));
        // ReplySerial 1 is what ties this return to the Hello call sent with serial 1.
        Assert.Equal((DBusMessage.Kinds.MethodReturn, 1u), (hello.Kind, hello.ReplySerial));
        Assert.Equal([":1.1"], hello.Body);

        var error = DBusMessage.Read(Convert.FromHexString(ServiceUnknown));
        // The error carries its own serial 4 and points back through its reply serial to 3, the
        // CreateUpdateMonitor call of the first test.
        Assert.Equal((DBusMessage.Kinds.Error, 4u, 3u, "org.freedesktop.DBus.Error.ServiceUnknown"),
            (error.Kind, error.Serial, error.ReplySerial, error.ErrorName));
        Assert.Equal(["The name org.freedesktop.portal.Flatpak was not provided by any .service files"], error.Body);

        var signal = DBusMessage.Read(Convert.FromHexString(Progress45));
        Assert.Equal((DBusMessage.Kinds.Signal, Monitor, "org.freedesktop.portal.Flatpak.UpdateMonitor", "Progress"),
            (signal.Kind, signal.Path, signal.Interface, signal.Member));
        // The body is a single dictionary whose expected values are boxed Int64, so the reader
        // must yield long values: a boxed int or uint never equals a boxed long.
        var info = Assert.IsType<Dictionary<string, object>>(Assert.Single(signal.Body));
        Assert.Equal(new Dictionary<string, object> { ["n_ops"] = 1L, ["op"] = 1L, ["progress"] = 45L, ["status"] = 0L }, info);
    }
}
