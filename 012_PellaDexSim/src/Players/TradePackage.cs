using System.Linq;
using PellaDex.Sim;

namespace PellaDex.Sim.Players;

/// <summary>
/// A party's half of a trade package: planets, techs and ships by object id, the map, and credits.
/// </summary>
public sealed class TradeHalf
{
	public List<int> Planets { get; } = [];
	public List<int> Techs { get; } = [];
	public List<int> Ships { get; } = [];
	public bool Map { get; set; }
	public int Credits { get; set; }

	/// <summary>
	/// Negative credits count as nothing, the same as zero.
	/// </summary>
	public bool HasAnything => Planets.Count > 0 || Techs.Count > 0 || Ships.Count > 0 || Credits > 0 || Map;

	/// <summary>
	/// The lists are copied, so later changes to one half never reach the other.
	/// </summary>
	internal TradeHalf Copy()
	{
		var copy = new TradeHalf { Map = Map, Credits = Credits };
		copy.Planets.AddRange(Planets);
		copy.Techs.AddRange(Techs);
		copy.Ships.AddRange(Ships);
		return copy;
	}

	/// <summary>
	/// Order matters: the same ids in another order do not match. Map and credits are compared in
	/// Matches, not here.
	/// </summary>
	internal bool SameItems(TradeHalf other) => Planets.SequenceEqual(other.Planets)
		&& Techs.SequenceEqual(other.Techs) && Ships.SequenceEqual(other.Ships);

	public void AddTo(StateHash hash)
	{
		foreach (var list in new[] { Planets, Techs, Ships })
		{
			// The count goes in before the ids so that list boundaries affect the hash: [1] [2] []
			// hashes differently from [1, 2] [] [].
			hash.Add(list.Count);
			foreach (var id in list) hash.Add(id);
		}
		// The fields go in after the lists, in a fixed order.
		hash.Add(Map ? 1 : 0).Add(Credits);
	}
}

/// <summary>
/// An offer between two players: a gift (offered, no asking), a demand (asking, no offered), or an
/// exchange (both). Neither is a gift or a demand once either player is eliminated.
/// </summary>
public sealed class TradePackage(Player proposer, Player target)
{
	public Player Proposer { get; } = proposer;
	public Player Target { get; } = target;
	public TradeHalf Offered { get; private init; } = new();
	public TradeHalf Asked { get; private init; } = new();
	/// <summary>
	/// Once either player is eliminated, a package is neither gift nor demand, only an exchange if
	/// both halves hold something.
	/// </summary>
	public bool IsGift => !Proposer.Eliminated && !Target.Eliminated && Offered.HasAnything && !Asked.HasAnything;
	public bool IsDemand => !Proposer.Eliminated && !Target.Eliminated && !Offered.HasAnything && Asked.HasAnything;

	/// <summary>
	/// The players are shared, while both halves are duplicated.
	/// </summary>
	internal TradePackage Copy() => new(Proposer, Target) { Offered = Offered.Copy(), Asked = Asked.Copy() };

	/// <summary>Packages match when they carry the same parties and the same fields.</summary>
	internal bool Matches(TradePackage other) => Proposer == other.Proposer && Target == other.Target
		&& Offered.Map == other.Offered.Map && Offered.Credits == other.Offered.Credits
		&& Asked.Map == other.Asked.Map && Asked.Credits == other.Asked.Credits
		&& Offered.SameItems(other.Offered) && Asked.SameItems(other.Asked);

	public void AddTo(StateHash hash)
	{
		// Players are hashed by index.
		hash.Add(Proposer.Index).Add(Target.Index);
		Offered.AddTo(hash);
		Asked.AddTo(hash);
	}
}
