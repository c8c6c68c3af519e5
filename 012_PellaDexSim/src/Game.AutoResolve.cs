namespace PellaDex.Sim;

using System.Collections.Generic;

using Combat;
using Galaxy;
using Numerics;
using Players;
using System;
using System.Linq;

/// <summary>Everything needed in order to run a game: the galaxy, the players, the fleets
/// and the moving parts.</summary>
public sealed partial class Game
{
	/// <summary>Give an order that was chosen by other people over the network, without executing it
	/// on the wrong kind of object. The menu only offers what a ship can do, so this is a matter of
	/// telling the ship which thing to do and looking it up again — an order never crosses the wire
	/// as an object.</summary>
	internal void OrderShip(Battle battle, BattleShip ship, BattleOrderKind kind, (int X, int Y)? point, BattleObject target)
	{
		switch (kind)
		{
			case BattleOrderKind.Face when point is { } to:
				ship.State = BattleShip.Turning; // facing
				// The half is added before ToInt, so a heading of 89.6 is passed as 90.1.
				ship.WantedHeading = X87.ToInt(Direction(ship.X, ship.Y, to.X, to.Y) - -0.5);
				break;
			case BattleOrderKind.Target when target is not null:
				ship.State = BattleShip.Attacking; // fire
				ship.Target = target;
				break;
			case BattleOrderKind.Attack or BattleOrderKind.Suicide when target is not null:
				ship.State = BattleShip.Pursuing; // kill — chase it until it is destroyed
				ship.Target = target;
				// Go firing directly at it rather than at the spot it is standing on when the
				// order is given.
				ship.Detour = null;
				ship.Goal = BattleGoal.Following(target);
				break;
			case BattleOrderKind.FightersAttack or BattleOrderKind.FightersDefend when target is not null:
				// Fighters sent to a friendly target guard it; sent to anyone else they attack.
				if (Owner(target) == ship.Owner)
					GuardWithFighter(battle, ship, ship.Owner, target);
				else
					LaunchFromShip(battle, ship, target);
				break;
			case BattleOrderKind.RecallFighter:
				RecallFighter(battle, ship, ship.Owner, true);
				break;
			case BattleOrderKind.ToggleAutoLaunch:
				ship.AutoLaunch = !ship.AutoLaunch;
				break;
			case BattleOrderKind.Retreat:
				PickRetreat(battle, ship);
				break;
			case BattleOrderKind.Horizontal:
				var commander = battle.Commanders[ship.Owner];
				if (commander is not null)
					SetAuto(battle, commander, !commander.Computer || commander.Counter < 7);
				break;
		}
	}

	private static void SendTo(BattleShip ship, (int X, int Y) point)
	{
		ship.State = BattleShip.Moving; // traveling
		ship.Detour = null;
		ship.Goal = BattleGoal.At(point.X, point.Y);
	}

	private void SetAuto(Battle battle, Commander commander, bool on)
	{
		commander.Computer = on;
		battle.AutoEngaged = on;
		// Switching off leaves every ship of that player idle (state 0), and switching on makes
		// the commander think at once instead of waiting a round.
		if (!on)
		{
			foreach (var ship in battle.Ships[commander.Player])
				ship.State = BattleShip.Idle;
		}
		else
			ForceThink(battle, commander);
	}

	// ------------------------------------------------------------- MOVING PARTS

	/// <summary>Shots that reached the planet's block last step are scored against the colony.</summary>
	internal void ResolveBlockHits(Battle battle, PlanetBlock block, ref StepEvents events)
	{
		if (block.Dead)
			return;
		foreach (var shot in block.Incoming)
		{
			// Shots are fired one after another and the band can fall in the time
			// between two of them: the rest miss, because their target is gone.
			if (block.Dead)
			{
				ShotDies(battle, shot, false);
				continue;
			}
			var colony = battle.Planet?.Colony;
			if (colony is null)
			{
				ShotDies(battle, shot, false);
				continue;
			}
			var damage = shot.RoundDamage() * shot.Rounds;
			if (damage != 0)
			{
				battle.LastHit = battle.Steps;
				// What they are worth is written down before the damage is done, because a
				// hit can take the band with it. The shot's Owner is the player's index.
				var took = colony.Owner;
				var was = colony.CurrentPopulation;
				DamageColony(colony, damage, ref events);
				var now = colony.Destroyed ? 0 : colony.CurrentPopulation;
				// Only a shot whose owner indexes a player records the loss, e.g. 12 population
				// down to 9 gives an incident worth 3.
				if (was - now > 0 && shot.Owner < Players.Count)
					Incident(Players[shot.Owner], took, IncidentKind.ColonyTaken, was - now);
				if (colony.Destroyed)
					PurgeMines(battle);
				battle.Bands = colony.Destroyed ? -1 : Bands(colony);
				// A block whose index is above the remaining bands falls: with 2 bands, block 3
				// falls and block 2 takes the hit.
				if (battle.Bands < block.Index)
					BlockFalls(battle, block);
				else
					AddFollower(battle.OrbitalEffects, BandSplit, block, shot.X - block.X - OnCarrierHeading, shot.Y - block.Y - 45);
			}
			ShotDies(battle, shot, false);
		}
		// Every shot has already been disposed of in the loop, so the list is emptied only once,
		// at the end.
		block.Incoming.Clear();
	}

	/// <summary>A band is split from the planet and the rest fall with it, leaving behind the
	/// square it stood on. Its remains are one of the orbital effects rather than the planet
	/// itself.</summary>
	private void BlockFalls(Battle battle, PlanetBlock block)
	{
		if (battle.PlanetObject is { } planet)
		{
			// The planet is moved onto the block's square first, so the remains are placed
			// relative to where the block stood.
			planet.SetPosition(block.X, block.Y);
			var (offset, dx, dy) = _blockRuins[block.Index];
			AddFollower(battle.OrbitalEffects, offset, planet, dx, dy);
		}
		block.Dead = true;
	}

	// ------------------------------------------------------------- AI

	/// <summary>The battle run to its end without anyone watching. Each round every computer
	/// commander thinks, then each side's ships and orbitals act in turn.</summary>
	private void AutoResolve(Battle battle, ref StepEvents events)
	{
		// Fighters play no part in a battle nobody watches.
		foreach (var bucket in battle.Fighters)
			bucket.Clear();
		for (var step = 0; ; step++)
		{
			for (var i = 0; i < Battle.Players; i++)
			{
				if (battle.Commanders[i] is { } commander)
					ForceThink(battle, commander);
			}
			for (var p = 0; p < Battle.Players; p++)
			{
				// The list is copied because Leave and ShipDies remove ships from this same bucket
				// while it is walked.
				foreach (var ship in battle.Ships[p].ToList())
				{
					if (ship.Dead)
						continue;
					// A retreating ship leaves once the first rounds are over.
					if (ship.State == BattleShip.Leaving && step > 3)
						Leave(battle, ship);
					else
						ShipStep(battle, ship, ref events);
				}
				// Copied for the same reason: OrbitalDies removes the orbital from this bucket.
				foreach (var orbital in battle.Orbitals[p].ToList())
				{
					if (!orbital.Dead)
						OrbitalStep(battle, orbital);
				}
			}

			PostStep(battle);

			if (BattleOver(battle))
				break;
			if (Stalemate(battle) || step >= MaxRounds)
			{
				// Neither side can hurt the other any more, or the rounds ran out:
				// both sides get away.
				WithdrawAll(battle);
				BattleOver(battle);
				break;
			}
		}
		// OneSideLeft also gives experience, so with this flag set a battle ending there gives it
		// only once.
		if (!Fixed(Fixes.ExperienceOnce))
			GiveExperience(battle);
	}

	/// <summary>No orbital can harm anything left and every ship still in the fight has nothing
	/// it can hurt. Parking in orbit and ignoring each other would otherwise run out the whole
	/// round count.</summary>
	private bool Stalemate(Battle battle)
	{
		// Effects still playing out mean the battle is not settled yet.
		if (battle.OrbitalEffects.Count > 0 || battle.ShipEffects.Count > 0)
			return false;
		for (var p = 0; p < Battle.Players; p++)
		{
			foreach (var ship in battle.Ships[p])
			{
				var commander = battle.Commanders[p];
				var computer = commander is not null && commander.Computer && !commander.Done;
				// A retreating ship, or an idle ship of an active computer side that can still
				// find a target, keeps the fight going.
				if (ship.State == BattleShip.Leaving || (ship.State == BattleShip.Idle && computer && PickTarget(battle, p, ship) is not null))
					return false;
				if (ship.Target is { Dead: false } target
					&& ship.Ship.AutoDamage(Tables.Tech) > 0 && CanBeHurt(battle, target))
					return false;
			}
			foreach (var orbital in battle.Orbitals[p])
			{
				// An orbital keeps the fight going only while it can do damage and some side at
				// war with it still has ships.
				if (Enumerable.Range(0, Battle.Players).Any(i => AtWar(p, i) && battle.Ships[i].Count > 0)
					&& orbital.Damage(Tables.Tech) > 0)
					return false;
			}
		}
		return true;
	}

	/// <summary>A planet's defences can only be beaten if something in them can be hurt —
	/// and a block whose improvements have all been destroyed cannot.</summary>
	private static bool CanBeHurt(Battle battle, BattleObject target)
		=> target is not PlanetBlock || (battle.Planet?.Colony?.Improvements.Any(i => i is not null && i.Percent > 0) ?? false);

	/// <summary>Ends a battle that cannot be won by bringing both sides off alive.</summary>
	private void WithdrawAll(Battle battle)
	{
		for (var p = 0; p < Battle.Players; p++)
		{
			foreach (var ship in battle.Ships[p].ToList())
				Leave(battle, ship);
		}
	}

	/// <summary>
	/// An index outside the player list is never at war; treaty level 0 means war.
	/// </summary>
	private bool AtWar(int p, int i) => i < Players.Count && p < Players.Count && Players[p].Treaties[i].Level() == 0;

	/// <summary>The index of the player who holds the planet, or -1 if nobody does.</summary>
	private static int PlanetOwner(Battle battle) => battle.Planet?.Colony?.Owner.Index ?? -1;

	/// <summary>A ship looks round for something to fight: the best enemy ship or orbital by
	/// distance and worth, and the planet's blocks only when nothing else is left.</summary>
	private BattleObject? PickTarget(Battle battle, int p, BattleShip shooter)
	{
		BattleObject? pick = null;
		int best = 0;
		// 10,000 minus the distance plus the bonus: a ship 300 away with strength 40 scores 10,000
		// - 300 + 80 = 9,780.
		int Score(BattleObject o, int bonus)
		{
			var (dx, dy) = (o.X - shooter.X, o.Y - shooter.Y);
			return 10_000 - (int)Math.Sqrt(dx * dx + dy * dy) + bonus;
		}
		void Consider(BattleObject o, int bonus)
		{
			if (o.Dead)
				return;
			if (pick is null) { pick = o; best = Score(o, bonus); return; }
			var score = Score(o, bonus);
			if (score > best) { pick = o; best = score; }
		}
		for (int i = 0; i < Battle.Players; i++)
		{
			if (i != p && AtWar(p, i))
				foreach (var ship in battle.Ships[i])
					Consider(ship, ship.Dead ? 0 : 2 * ship.Ship.Strength(Tables.Tech));
		}
		for (int i = 0; i < Battle.Players; i++)
		{
			if (i != p && AtWar(p, i))
				foreach (var o in battle.Orbitals[i])
				{
					var kind = o.Structure.Tech.Kind;
					// Orbitals of kind 5 or 6 get no bonus; the others are worth 50 per unit.
					Consider(o, kind is 5 or 6 ? 0 : 50 * o.Count);
				}
		}
		// The planet's blocks are considered only when no ship or orbital of a warring side is
		// left standing.
		if (pick is null)
		{
			var owner = PlanetOwner(battle);
			if (owner >= 0 && owner != p && AtWar(p, owner))
				pick = battle.Blocks.FirstOrDefault(b => !b.Dead);
		}
		return pick;
	}

	/// <summary>A ship fires at its target; the chance to hit is its attack against the
	/// target's defence.</summary>
	private void ShipStep(Battle battle, BattleShip ship, ref StepEvents events)
	{
		var target = ship.Target;
		if (target is null || target.Dead)
			return;

		int attack = ship.Ship.CombatAttack();
		int defense = target is BattleShip enemy ? enemy.Ship.CombatDefense() : 0;
		var damage = ship.Ship.AutoDamage(Tables.Tech);
		// With attack 30 against defence 10 the chance is 70 in 100; it never drops below 1 in
		// 100.
		var chance = Math.Max(1, attack - defense + 50);
		if (Random.Next(100) < chance)
		{
			switch (target)
			{
				case BattleShip hit: DamageShip(battle, hit, damage); break;
				case Orbital orbital: DamageOrbital(battle, orbital, damage, ref events); break;
				case PlanetBlock block: DamageBlock(battle, block, damage, ref events); break;
			}
		}
	}

	/// <summary>An orbital fires at the first ship of the first side it is at war with.</summary>
	private void OrbitalStep(Battle battle, Orbital orbital)
	{
		for (int i = 0; i < Battle.Players; i++)
		{
			if (AtWar(orbital.Owner, i) && battle.Ships[i].Count > 0)
			{
				var target = battle.Ships[i][0];
				// A ship with defence 80 is hit 70 times in 100; only the first ship in the bucket
				// is ever aimed at.
				int chance = Math.Max(1, 100 - target.Ship.CombatDefense() + 50);
				if (Random.Next(100) < chance)
					DamageShip(battle, target, orbital.Damage(Tables.Tech));
				return; // one shot, at whatever turns up first
			}
		}
	}

	// ------------------------------------------------------------- DAMAGE

	/// <summary>Damage lands in hits of fifty and then the remainder, until the ship is gone.</summary>
	private void DamageShip(Battle battle, BattleShip ship, int damage)
	{
		// 130 damage lands as two hits of 50 and then one of 30; a ship that dies midway takes no
		// more.
		for (var i = 0; i < damage / 50 && !ship.Dead; i++)
			Hit(battle, ship, 50);
		if (!ship.Dead)
			Hit(battle, ship, damage % 50);
	}

	private void Hit(Battle battle, BattleShip ship, int amount)
	{
		// One hit in twenty goes into a component and leaves the structure alone.
		if (Random.Next(20) == 0)
			ship.Ship.HitComponent(Random, amount);
		else
		{
			ship.Ship.Structure -= amount;
			if (ship.Ship.Structure <= 0)
				ShipDies(battle, ship);
		}
	}

	/// <summary>The ship blows up and is taken out of its fleet and the battle.</summary>
	private void ShipDies(Battle battle, BattleShip ship)
	{
		ShipExplosion(battle, ship);
		ship.Dead = true;
		ship.Fleet.RemoveShip(ship.Ship, Tables.Tech);
		Happen(new ModEvent(ModEventKind.ShipDestroyed, Players[ship.Owner], null, null, ship.Ship, null, 0, 0));
		ship.Ship.InBattle = false;
		battle.Ships[ship.Owner].Remove(ship);
	}

	/// <summary>What gets past the shield lands on the orbital's structure in hits of fifty
	/// and then the remainder.</summary>
	private void DamageOrbital(Battle battle, Orbital orbital, int damage, ref StepEvents events)
	{
		var s = orbital.Structure;
		damage = OrbitalShield(s, damage);
		for (var i = 0; i < damage / 50; i++)
		{
			if (!HitStructure(s, 50, ref events))
			{
				OrbitalDies(battle, orbital);
				return;
			}
		}
		if (!HitStructure(s, damage % 50, ref events))
			OrbitalDies(battle, orbital);
	}

	/// <summary>What the shield takes off the damage, scaled by how much of the shield is still
	/// working; returns what is left.</summary>
	private static int OrbitalShield(Structure s, int damage)
	{
		if (s.ShieldTech is not { } shield)
			return damage;
		// Fewer working shield parts scale capacity, percent and regeneration down; at zero or
		// below the shield does nothing.
		var alive = 1 - s.Count * (s.SubsystemDamage[0] / shield.HitPoints);
		if (alive <= 0)
			return damage;
		var capacity = (int)(shield.ShieldCapacity * alive);
		var percent = shield.ShieldPercent * alive;
		// A 20 percent shield at full strength turns 100 damage into 80, rounded to the nearest
		// whole.
		if (percent != 0)
			damage = (int)((1 - percent * 0.01) * damage + 0.5);
		// The shield then soaks what it still has room for: capacity 30 with 10 absorbed takes 20
		// more, so 80 becomes 60.
		if (s.ShieldAbsorbed < capacity)
		{
			var soak = Math.Min(damage, capacity - (int)s.ShieldAbsorbed);
			damage -= soak;
			s.ShieldAbsorbed += soak;
		}
		return damage;
	}

	/// <summary>The orbital blows up and is taken out of the battle.</summary>
	private void OrbitalDies(Battle battle, Orbital orbital)
	{
		OrbitalExplosion(battle, orbital);
		orbital.Dead = true;
		battle.Orbitals[orbital.Owner].Remove(orbital);
	}

	/// <summary>A hit on the planet's block lands on its colony.</summary>
	private void DamageBlock(Battle battle, PlanetBlock block, int damage, ref StepEvents events)
	{
		if (block.Dead || damage == 0 || battle.Planet?.Colony is not { } colony)
			return;
		DamageColony(colony, damage, ref events);
		battle.Bands = colony.Destroyed ? -1 : Bands(colony);
		// Only a destroyed colony kills the block here; blocks above the remaining bands fall in
		// PostStep.
		if (battle.Bands < 0)
			block.Dead = true;
	}

	/// <summary>Damage to a colony wears down its first standing improvement.</summary>
	private void DamageColony(Colony colony, double damage, ref StepEvents events)
	{
		// Productivity follows the share of improvements still standing.
		var before = Standing(colony);
		var built = colony.Improvements.FirstOrDefault(i => i is not null && i.Percent > 0);
		if (built is not null)
		{
			var was = built.Complete;
			built.Built = Math.Max(0, built.Built - damage);
			// The improvement's effect is taken away only at the moment it stops being complete.
			if (was && !built.Complete)
				ApplyImprovement(colony, built, false);
		}
		var after = Standing(colony);
		// Output follows the share of improvements still standing: 4 standing falling to 3 on a
		// population of 12 gives 9.
		if (before != 0)
			SetColonyResource(colony, 4,
				(double)after / before * colony.CurrentPopulation, ref events);
	}

	/// <summary>A ship leaves the battle for good and its fleet retreats.</summary>
	private void Leave(Battle battle, BattleShip ship)
	{
		battle.Ships[ship.Owner].Remove(ship);
		// Kept in the graveyard so EndBattle still releases the fleet and clears its InBattle
		// flag.
		battle.Graveyard.Insert(0, ship);
		ship.Fleet.Retreating = true;
		ClearOrders(ship.Fleet);
		ship.Fleet.EnterOrbit(Random, null);
		// Marked dead so the round loops, the stalemate check and targeting skip it.
		ship.Dead = true;
	}

	// ------------------------------------------------------------- POST-STEP

	/// <summary>After a round: targets that are gone are dropped, shields recover and blocks
	/// above the colony's bands fall.</summary>
	private void PostStep(Battle battle)
	{
		for (int i = 0; i < Battle.Players; i++)
		{
			// A target that is gone ends the action toward it.
			foreach (var ship in battle.Ships[i])
				if (ship.Target is { Dead: true } gone)
				{
					// A chase ends with its target, but a ship told only to fire keeps its state
					// and just loses the target.
					if (ship.State == BattleShip.Pursuing) ship.State = BattleShip.Idle;
					ship.Target = null;
				}
			foreach (var orbital in battle.Orbitals[i])
				RegainShield(orbital);
		}
		BlocksFall(battle);
		PostStepEffects(battle);
	}

	/// <summary>The shield gets back part of what it absorbed, scaled by how much of it is
	/// still working.</summary>
	private static void RegainShield(Orbital orbital)
	{
		var s = orbital.Structure;
		if (s.ShieldTech is not { } shield)
			return;
		var alive = 1 - s.Count * (s.SubsystemDamage[0] / shield.HitPoints);
		if (alive <= 0)
			return;
		// Never takes the absorbed amount below zero.
		s.ShieldAbsorbed -= Math.Min(s.ShieldAbsorbed, (int)(shield.ShieldRegeneration * alive));
	}

	/// <summary>Every block above the colony's current bands falls.</summary>
	private static void BlocksFall(Battle battle)
	{
		// With no colony every block falls, since any index is above -1.
		var bands = battle.Planet?.Colony is { } colony ? Bands(colony) : -1;
		foreach (var block in battle.Blocks)
			if (!block.Dead && block.Index > bands)
				block.Dead = true;
	}

	/// <summary>All the ships gone: finish. Otherwise finish when only one side is left.</summary>
	private bool BattleOver(Battle battle)
	{
		if (Enumerable.Range(0, Battle.Players).All(p => battle.Ships[p].Count == 0))
			return true;
		return OneSideLeft(battle);
	}

	/// <summary>At most one side still has anything in the fight, and nothing is left in the air:
	/// the survivors get their experience and their fleets are released.</summary>
	private bool OneSideLeft(Battle battle)
	{
		if (battle.OrbitalEffects.Count > 0 || battle.ShipEffects.Count > 0)
			return false;
		var owner = PlanetOwner(battle);
		var bands = Bands(battle.Planet?.Colony);
		// The planet's owner still counts as a side while it has bands left, even with nothing
		// else in the fight.
		if (Enumerable.Range(0, Battle.Players).Count(p =>
			(owner == p && bands >= 0)
				|| battle.Ships[p].Count > 0 || battle.Orbitals[p].Count > 0
				|| battle.Shots[p].Count > 0 || battle.Missiles[p].Count > 0
				|| battle.Fighters[p].Count > 0) >= 2)
			return false;
		GiveExperience(battle);
		foreach (var ship in Enumerable.Range(0, Battle.Players).SelectMany(p => battle.Ships[p]))
		{
			ship.Fleet.Retreating = false;
			Release(ship.Fleet);
		}
		return true;
	}

	/// <summary>Every surviving ship of a side with a commander shares that side's kills.</summary>
	private static void GiveExperience(Battle battle)
	{
		for (var p = 0; p < Battle.Players; p++)
			if (battle.Commanders[p] is { } commander)
			{
				var ships = battle.Ships[p].Count;
				foreach (var ship in battle.Ships[p])
					if (!ship.Dead)
						ship.Ship.AddExperience(commander.Kills / ships + 1);
			}
	}

	/// <summary>Ends a battle. The colony's productivity is reset; each ship returns to the
	/// fleet it came from.</summary>
	private void EndBattle(Battle battle, ref StepEvents events)
	{
		if (battle.Planet?.Colony is { } colony)
		{
			SetColonyResource(colony, 4, colony.CurrentPopulation, ref events);
			if (!colony.Destroyed)
				SetColonyResource(colony, 4, colony.CurrentPopulation, ref events);
		}
		if (battle.Planet is { } target)
			target.InCombat = false;
		foreach (var ship in battle.Graveyard)
		{
			// Checked so that a fleet is released once even if several of its ships come through
			// here.
			if (ship.Fleet.InCombat)
				Release(ship.Fleet);
			ship.Ship.InBattle = false;
		}
		// A battle that is cut off gets this far with its ships still in their buckets.
		foreach (var ship in Enumerable.Range(0, Battle.Players).SelectMany(p => battle.Ships[p]))
		{
			if (ship.Fleet.InCombat)
				Release(ship.Fleet);
			ship.Ship.InBattle = false;
		}
		Battles.Remove(battle);
	}

	/// <summary>The fleet leaves combat; a retreating fleet is sent to the nearest friendly
	/// colony, or out through a wormhole.</summary>
	private void Release(Fleet fleet)
	{
		fleet.InCombat = false;
		fleet.UpdateStats(Tables.Tech);
		if (!fleet.Retreating)
			return;
		// Subtracting minus 0.2 raises the owner's caution by 0.2 for each retreat.
		fleet.Owner.Caution -= -0.2;
		// A colony of its own first, and a colony of a friendly player after that.
		var home = NearestColony(fleet, fleet.Owner)
			?? Players.Where(p => p != fleet.Owner && fleet.Owner.Treaties[p.Index].Level() > 1)
				.Select(p => NearestColony(fleet, p)).FirstOrDefault(c => c is not null);
		if (home is not null && PlanRoute(fleet, home.Star))
			GiveOrder(fleet, Order.To(home.Planet));
		else
		{
			if (Universe.Stars[fleet.Star].Wormholes is { Count: > 0 } wormholes)
			{
				var pick = wormholes[Random.Next(wormholes.Count)];
				// The fleet must be able to reach the star on the other side.
				if (pick.Partner is { } partner && RangeOk(fleet, [fleet.Star, partner.Star]))
					GiveOrder(fleet, Order.To(pick));
				else
					fleet.Retreating = false; // no way out: the fleet holds here instead
			}
		}
		// Reached only by a retreating fleet; a fleet that is not retreating has already returned.
		fleet.BoostTicks = 9;
	}

	/// <summary>The player's colony fewest hops away in another system, if the fleet can
	/// still reach it.</summary>
	private Colony NearestColony(Fleet fleet, Player player)
	{
		Colony nearest = null;
		var best = 0;
		foreach (var colony in player.Colonies)
		{
			// A colony in the same system is no refuge from the battle, so it is skipped.
			if (colony.Star == fleet.Star)
				continue;
			var distance = Universe.Hops(fleet.Star, colony.Star);
			if (nearest is null || distance < best)
			{
				nearest = colony;
				best = distance;
			}
		}
		// Ties keep the first colony found; a nearest colony beyond the fleet's remaining jumps
		// gives none.
		return nearest is null || best > fleet.JumpsLeft ? null : nearest;
	}
}
