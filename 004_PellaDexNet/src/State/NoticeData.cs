using PellaDex.Sim;

namespace PellaDex.Net.State;

/// <summary>
/// A <see cref="GameNotice"/> in a form that can be sent: the players, planet and ship it names are not
/// transmissible, so what is sent is their indexes, and the receiving side looks them up again in its own game.
/// </summary>
public sealed record NoticeData(NoticeKind Kind, int Recipient, int Value, int Other, int Place, int Ship, int Count, bool Named)
{
    public string? Text { get; init; }

    /// <summary>
    /// A missing Other or Ship goes out as -1.
    /// </summary>
    public static NoticeData Of(GameNotice notice, Game game) => new(notice.Kind, notice.Recipient.Index, notice.Value,
        notice.Other?.Index ?? -1, game.ObjectIdOf(notice.Place), notice.Ship?.ShipId ?? -1, notice.Count, notice.Named)
    {
        Text = notice.Text,
    };

    /// <summary>
    /// A negative index comes back as null. Other is also checked against the player count, so an
    /// unknown player yields null rather than a throw.
    /// </summary>
    public GameNotice ToNotice(Game game) => new(Kind, game.Players[Recipient], Value,
        Other >= 0 && Other < game.Players.Count ? game.Players[Other] : null,
        Place >= 0 ? game.SpaceObject(Place) : null,
        Ship >= 0 ? game.FindShip(Ship) : null,
        Count, Named, Text);
}
