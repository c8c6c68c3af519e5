using PellaDex.Sim;

namespace PellaDex.Sim.Players;

/// <summary>A pair of players' treaty: one slot per state, each <see cref="Off"/>,
/// <see cref="InForce"/>, <see cref="OfferedByMe"/> or <see cref="OfferedToMe"/>.</summary>
public sealed class Treaty
{
	/// <summary>
	/// None is not a slot index. Slot(None) throws, so only Has, Level and Write handle it.
	/// </summary>
	public const int None = 200, War = 0, Neutral = 1, TradeRoutes = 2, Resupply = 3, Allied = 4, JointResearch = 5, ShareInformation = 6;
	public const int Off = 0, InForce = 1, OfferedByMe = 2, OfferedToMe = 3, States = 7;
	private readonly int[] _slots = new int[States]; // slot per state, 0..3

	/// <summary>
	/// This writes the raw slot without the clearing that Write does.
	/// </summary>
	internal void Restore(int state, int value) => _slots[state] = value;

	public int Slot(int state) => _slots[state];
	/// <summary>
	/// Has(None) is false while any slot is offered, not only when one is in force.
	/// </summary>
	public bool Has(int state) => state == None ? _slots.All(s => s == Off) : _slots[state] == InForce;

	/// <summary>What a partner gives in a state: 1 while it is in force, 0 otherwise.</summary>
	public int ValueGiven(int state) => Has(state) ? 1 : 0;

	/// <summary>The highest state in force, or <see cref="None"/>.</summary>
	public int Level()
	{
		// The scan runs from the highest state, so ShareInformation in force wins over everything
		// below it.
		for (var s = ShareInformation; s >= War; s--) if (_slots[s] == InForce) return s;
		return None;
	}

	/// <summary>Sets a state's slot, clearing the slots the new one replaces.</summary>
	internal void Write(int state, int value)
	{
		switch (state)
		{
			case None: Array.Clear(_slots); break;
			// War also clears pending offers of every other state.
			case War: Array.Clear(_slots); _slots[War] = value; break;
			// Neutral in force replaces War, or ends an alliance with its Joint Research and
			// Share Information.
			case Neutral when value == InForce && _slots[War] == InForce: _slots[War] = Off; _slots[Neutral] = InForce; break;
			case Neutral when value == InForce && _slots[Allied] == InForce:
				_slots[Allied] = _slots[JointResearch] = _slots[ShareInformation] = Off;
				_slots[Neutral] = value; break;
			// Neutral lands here when it is offered, or in force with neither War nor Allied in
			// force.
			case Neutral or TradeRoutes or Resupply or JointResearch or ShareInformation:
				_slots[state] = value; break;
			// Only Allied in force clears Neutral; the Allied slot takes any value.
			case Allied: if (value == InForce) _slots[Neutral] = Off; _slots[Allied] = value; break;
		}
	}

	/// <summary>
	/// The slots are hashed in state order.
	/// </summary>
	public void AddTo(StateHash hash) { foreach (var slot in _slots) hash.Add(slot); }
}
