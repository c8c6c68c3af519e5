using System.Security.Cryptography;

namespace PellaDex.Net.Lobby;

/// <summary>
/// Couples two connections byte for byte when the host and a game player both arrive at the
/// host's lobby carrying the same ticket. Once coupled, nothing inside changes: ordering,
/// timers and deterministic results are untouched, which is the whole reason routing the game over
/// the lobby's own port is safe. Ticket and pairing state is guarded so the game's lobby thread
/// (which issues tickets) and the arrival threads (which couple arrivals) stay coherent.
/// </summary>
internal sealed class Relay
{
    /// <summary>
    /// Measured on the same clock Tick is given.
    /// </summary>
    public const int TicketLife = 60000;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, (Stream? Host, Stream? Player, long Issued)> _tickets = new();

    /// <summary>
    /// 16 random bytes, which makes a 32-character hex token.
    /// </summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Opens a ticket; both sides have <see cref="TicketLife"/> to arrive.</summary>
    public void Issue(string token, long now)
    {
        lock (_lock)
        {
            _tickets[token] = (null, null, now);
        }
    }

    /// <summary>
    /// Files one side of a ticket. False when the ticket is unknown or that side already came;
    /// once both sides are here, the two streams are piped into each other.
    /// </summary>
    public bool Arrive(string token, bool host, Stream stream)
    {
        (Stream? Host, Stream? Player, long Issued) ticket;

        lock (_lock)
        {
            // A side that already arrived cannot be replaced by a second connection with the same
            // token.
            if (!_tickets.TryGetValue(token, out ticket) || (host ? ticket.Host : ticket.Player) != null)
                return false;

            if (host) ticket.Host = stream;
            else ticket.Player = stream;

            if (ticket.Host == null || ticket.Player == null)
            {
                _tickets[token] = ticket;
                return true;
            }

            // The ticket is removed under the lock, so Expire can no longer dispose these streams.
            // Piping happens outside the lock because it starts threads.
            _tickets.Remove(token);
        }

        Pipe(ticket.Host, ticket.Player);
        return true;
    }

    /// <summary>Drops the tickets nobody completed in time, closing whichever side did come.</summary>
    public void Expire(long now)
    {
        lock (_lock)
        {
            foreach (var (token, ticket) in _tickets.Where(t => now - t.Value.Issued > TicketLife).ToList())
            {
                ticket.Host?.Dispose();
                ticket.Player?.Dispose();
                _tickets.Remove(token);
            }
        }
    }

    private static void Pipe(Stream host, Stream player)
    {
        new Thread(() => Copy(host, player)) { IsBackground = true, Name = "PellaDex relay" }.Start();
        new Thread(() => Copy(player, host)) { IsBackground = true, Name = "PellaDex relay" }.Start();
    }

    /// <summary>Copies one direction until either side ends, then closes both.</summary>
    private static void Copy(Stream from, Stream to)
    {
        try
        {
            from.CopyTo(to);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            // Closing both ends makes the opposite direction's copy fail and stop as well, so one
            // side ending tears down the pair.
            from.Dispose();
            to.Dispose();
        }
    }
}
