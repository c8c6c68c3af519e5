namespace PellaDex.Net;

/// <summary>
/// What both ends have to agree on before they speak.
/// </summary>
/// <remarks>Anything that changes how a message is laid out, or what order things are done in, moves the number.</remarks>
public static class NetProtocol
{
    /// <summary>
    /// Both ends must carry the same number.
    /// </summary>
    public const int Version = 4;

    public const int DefaultPort = 10420;
    public const int DefaultLobbyPort = 10421;
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes.
    /// </summary>
    public const int MaxMessage = 64 * 1024 * 1024;
}
