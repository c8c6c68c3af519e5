using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Numerics;

namespace PellaDex.Sim.Players;

/// <summary>
/// A ship design with its installed components, names and combat
/// computations. (Original Design instance fields and methods, free
/// functions DesignSuperCheck, DesignGetCost, SpaceUsedByDevice,
/// ComputeDesignExperienceLevel.)
///
/// Components are grouped: six single-instance slots (drives, armor,
/// shield, sensor, ecm) plus three installable lists (weapons,
/// fighters, specials). At most one component may occupy each slot.
/// </summary>
public sealed class Design
{
	/// <summary>The number of single-instance component slots in a design.</summary>
	public const int SingleSlots = 6;

	/// <summary>The number of installable component lists in a design.</summary>
	public const int ListSlots = 3;

	// The fixed indices of the six single-instance component slots.
	private const int StarDriveSlot = 0;
	/// <summary>
	/// These indices must equal the DesignSlot values of the matching techs, because Add and
	/// AddLoaded index _single by DesignSlot directly. They are not in numeric order.
	/// </summary>
	private const int TacticalDriveSlot = 1;
	private const int ArmorSlot = 4;
	private const int ShieldSlot = 5;
	private const int SensorSlot = 2;
	private const int EcmSlot = 3;

	/// <summary>
	/// The hull defense modifiers, indexed by hull type.
	/// (Original HullDefenceModifier table.)
	/// </summary>
	private static readonly int[] _hullDefense = [20, 10, -40, 0, -20, -30];

	/// <summary>
	/// The hull defense modifier of each experience level.
	/// (Original ExperienceDefence table.)
	/// </summary>
	private static readonly int[] _experienceDefense = [-20, -10, 0, 10, 15, 20, 30];

	/// <summary>
	/// The cumulative experience points needed to pass each of the six
	/// experience levels. (SHIP_EXPERIENCE_1..6.)
	/// </summary>
	private static readonly int[] _experienceSteps = [100, 1000, 1500, 2500, 4000, 6000];

	/// <summary>
	/// The combat attack modifier of each experience level.
	/// (Original CombatExperience table.)
	/// </summary>
	private static readonly int[] _combatExperience = [-20, -10, 0, 10, 15, 20, 30];
	/// <summary>
	/// _single is indexed by DesignSlot 0 to 5. _lists is indexed by DesignSlot minus 6: 0 weapons,
	/// 1 fighters, 2 specials. A DesignSlot of 9 or more has no place here.
	/// </summary>
	private readonly Component[] _single = new Component[SingleSlots];
	private readonly List<Component>[] _lists = [new(), new(), new()];

	/// <summary>The design's display name.</summary>
	public string Name { get; set; } = "";

	/// <summary>The picture the design is listed with; 5 marks the evacuation transport.</summary>
	public int Icon { get; internal set; }

	/// <summary>The design's class name.</summary>
	public string ClassName { get; internal set; } = "";

	/// <summary>
	/// The persistent design number (the design's position in the
	/// roster), or -1 while unregistered.
	/// </summary>
	public int Id { get; internal set; } = -1;

	/// <summary>
	/// The design number of the ship presently built from this
	/// design, or -1 when none. A ship does not reference its
	/// Design; the design references the hex-map object carrying it
	/// (see <see cref="HexMap.Ship.Design"/>).
	/// </summary>
	public int ShipId { get; internal set; } = -1;

	/// <summary>
	/// The list position this design was read from, or -1 when the
	/// design is unlisted. (Original SendDesign <c>design</c>
	/// parameter column; the wire form streams it when != -1, and
	/// SetComponent can key by it.)
	/// </summary>
	public int Slot { get; internal set; } = -1;

	/// <summary>
	/// The constructor recalculates at once so cost, space and structure are valid. Owner is still
	/// null then, so the figures use no player advances until a later recalculation.
	/// </summary>
	public Design(HullInfo hull)
	{
		Hull = hull;
		Recalculate();
	}

	/// <summary>The hull this design is built on.</summary>
	public HullInfo Hull { get; private set; }

	/// <summary>
	/// The ship type, 0 (scout) through 5 (transport).
	/// (Original Design <c>field_19E</c>, set from the hull in SetHull.)
	/// </summary>
	public int Type => Hull.Type;

	/// <summary>
	/// The planet combat group the design's production is deposited
	/// in (1 = fleet). (Original Design <c>field_1AA</c>.)
	/// </summary>
	public int CombatGroup { get; set; }

	/// <summary>
	/// The build quality: 0 advanced, 1 perfected, 2 tomorrow, 3
	/// breakthrough, 4 experimental, 5 cheap, 6 stone, 7 cybernetic.
	/// </summary>
	public int Quality { get; private set; }

	/// <summary>
	/// The owning player. (Original Design <c>field_1E</c>.)
	/// </summary>
	public Player? Owner { get; internal set; }

	/// <summary>
	/// The fleet the design is allocated to, if any.
	/// (Original Design <c>field_A</c>.)
	/// </summary>
	public Fleet? Fleet { get; internal set; }

	/// <summary>
	/// The accumulated combat experience points.
	/// (Original Design FieldGroup24.)
	/// </summary>
	public int ExperiencePoints { get; private set; }

	/// <summary>
	/// The combat experience level, 0 (green) through 6 (ace band).
	/// (Original Design <c>field_22</c>.)
	/// </summary>
	public int ExperienceLevel { get; private set; }

	/// <summary>Restores experience points and level on replay.</summary>
	internal void RestoreExperience(int level, int points)
	{
		// The level is taken as given, not derived from the points, so the two can disagree until
		// the next AddExperience recomputes the level.
		ExperienceLevel = level;
		ExperiencePoints = points;
	}

	/// <summary>
	/// Installs a component during replay-driven design load, grouping
	/// it by its tech's design slot. Unlike <see cref="Add"/> this does
	/// not merge duplicates (the replayed stream holds each distinct
	/// component once) and does not recalculate.
	/// </summary>
	internal void AddLoaded(Component component)
	{
		// A single slot is overwritten, and a list entry is appended even when an equal tech and
		// mode is already present. The caller has to recalculate afterwards, for example through
		// RecalculateKeeping.
		int slot = component.Tech.DesignSlot;
		if (slot < SingleSlots)
			_single[slot] = component;
		else
			_lists[slot - SingleSlots].Add(component);
	}

	/// <summary>
	/// Recalculates the derived statistics while keeping the current
	/// structure value (ShipLoad / object loading: structure follows
	/// later via SetObjectCurrentStructure and or load annotations).
	/// </summary>
	internal void RecalculateKeeping(int structure)
	{
		// Recalculate resets Structure to MaxStructure, so the kept value has to be written after
		// it. The value is not clamped to the new maximum.
		Recalculate();
		Structure = structure;
	}

	/// <summary>
	/// The refit design the ship is converted to when the server
	/// processes its refit jump, or null when none. (Original Design
	/// <c>field_126</c>.)
	/// </summary>
	public Design? Refit { get; internal set; }

	/// <summary>
	/// The number of consecutive jumps the ship has spent resupplying
	/// (outside its own resupply range or without supply adjacency);
	/// a clear jump past the limit strands it. (Original Ship
	/// <c>field_22</c>.)
	/// </summary>
	public int JumpsSinceSupply { get; internal set; }

	/// <summary>
	/// The structure points when in perfect condition.
	/// (Original Design <c>field_4</c>.)
	/// </summary>
	public int MaxStructure { get; private set; }

	/// <summary>
	/// The current structure points (0 to <see cref="MaxStructure"/>).
	/// (Original Design <c>field_6</c>.)
	/// </summary>
	public int Structure { get; internal set; }

	/// <summary>
	/// The build cost in economic units.
	/// (Original Design <c>field_8</c>.)
	/// </summary>
	public int Cost { get; private set; }

	/// <summary>
	/// The hull space consumed by the installed components.
	/// (Original Design <c>field_A</c>.)
	/// </summary>
	public int UsedSpace { get; private set; }

	/// <summary>
	/// The hull space the components would use with no species advances.
	/// (Original Design <c>field_C</c>.)
	/// </summary>
	public int RawSpace { get; private set; }

	/// <summary>
	/// The star drive (slot 1). (Original Design <c>field_2A</c>.)
	/// </summary>
	public Component? StarDrive => _single[StarDriveSlot];

	/// <summary>
	/// The sublight/tactical drive (slot 2).
	/// (Original Design <c>field_2E</c>.)
	/// </summary>
	public Component? TacticalDrive => _single[TacticalDriveSlot];

	/// <summary>
	/// The shield (slot 6). (Original Design <c>field_4A</c>.)
	/// </summary>
	public Component? Shield => _single[ShieldSlot];

	/// <summary>
	/// The targeting sensor (slot 3). (Original Design <c>field_32</c>.)
	/// </summary>
	public Component? Targeting => _single[SensorSlot];

	/// <summary>
	/// The electronic counter-measures (slot 4).
	/// (Original Design <c>field_42</c>.)
	/// </summary>
	public Component? Ecm => _single[EcmSlot];

	/// <summary>
	/// The armor (slot 5). (Original Design <c>field_46</c>.)
	/// </summary>
	public Component? Armor => _single[ArmorSlot];

	/// <summary>
	/// The installed single-instance component in a design slot, or
	/// null when empty. (Original
	/// Design GetComponentInSlot(GameConstants).)
	/// </summary>
	public Component? SingleSlot(int slot) => _single[slot];

	/// <summary>
	/// The installed weapons. (Original Design <c>field_36</c>.)
	/// </summary>
	public IReadOnlyList<Component> Weapons => _lists[0];

	/// <summary>
	/// The installed fighters. (Original Design <c>field_3A</c>.)
	/// </summary>
	public IReadOnlyList<Component> Fighters => _lists[1];

	/// <summary>
	/// The installed bombs and scanners. (Original Design
	/// <c>field_3E</c>.)
	/// </summary>
	public IReadOnlyList<Component> Specials => _lists[2];

	/// <summary>
	/// All installed components.
	/// </summary>
	public IEnumerable<Component> Components =>
		_single.OfType<Component>().Concat(_lists.SelectMany(l => l));

	/// <summary>
	/// Installs a component in its tech's design slot.
	/// (Original Design AddComponent.)
	/// </summary>
	public void Add(TechInfo tech, int mode)
	{
		// A single slot takes the new component and drops whatever was there. List components
		// merge by tech id and mode into Count, so two identical weapons in mode 0 are one entry
		// with Count 2.
		int slot = tech.DesignSlot;
		if (slot < SingleSlots)
		{
			_single[slot] = new Component(tech, mode);
		}
		else
		{
			var existing = _lists[slot - SingleSlots]
				.FirstOrDefault(c => c.Tech.Id == tech.Id && c.Mode == mode);
			if (existing is not null)
				existing.Count++;
			else
				_lists[slot - SingleSlots].Add(new Component(tech, mode));
		}
		// Recalculating also restores Structure to MaxStructure, so editing a design returns it to
		// full structure.
		Recalculate();
	}

	/// <summary>
	/// Removes a component, clearing its design slot if it was the last.
	/// (Original Design RemoveComponent.)
	/// </summary>
	public void Remove(TechInfo tech, int mode)
	{
		int slot = tech.DesignSlot;
		if (slot < SingleSlots)
		{
			// Nothing is removed unless the installed component has the same tech id and mode, but
			// the recalculation below still runs.
			var component = _single[slot];
			if (component is not null && component.Tech.Id == tech.Id
				&& component.Mode == mode)
			{
				component.Count--;
				if (component.Count <= 0)
					_single[slot] = null;
			}
		}
		else
		{
			var component = _lists[slot - SingleSlots]
				.FirstOrDefault(c => c.Tech.Id == tech.Id && c.Mode == mode);
			if (component is not null)
			{
				component.Count--;
				if (component.Count <= 0)
					_lists[slot - SingleSlots].Remove(component);
			}
		}
		Recalculate();
	}

	/// <summary>
	/// Total weapon firepower of a mode over the three range bands.
	/// Zero when the mode is fully disabled (a non-fire-control weapon
	/// disables all modes >= mode).
	/// (Original Design FirePower.)
	/// </summary>
	public int Firepower(int mode, int band)
	{
		double value = 0;
		foreach (var weapon in Weapons)
		{
			// Weapons of WeaponType 1 contribute nothing. Each other weapon in the mode adds its
			// damage in the given band times its count, scaled by condition.
			if (weapon.Mode == mode && weapon.Tech.WeaponType != 1)
				value += (weapon.Condition / 100.0) * weapon.Tech.Damage[band] * weapon.Count;
		}
		return X87.ToInt(value);
	}

	/// <summary>
	/// Whether any combat action is capable with this mode (some
	/// weapon remains at a selectable positive range band).
	/// (Original Design ArcArmed.)
	/// </summary>
	public bool ArcArmed(int mode) =>
		Math.Max(Firepower(mode, 0),
			Math.Max(Firepower(mode, 1), Firepower(mode, 2))) > 0
		|| Weapons.Any(w => w.Mode == mode && w.Tech.WeaponType != 0);

	/// <summary>
	/// The building upkeep cost, reduced by the Space Facilities
	/// advance (80%). (Original Design upkeep computation.)
	/// </summary>
	public double Upkeep()
	{
		// Example: Cost 250 gives 200.0 for a SpaceFacilities owner and 250.0 otherwise, including
		// when Owner is null.
		var cost = (double)Cost;
		return Owner?.Species.Is(SpecialAbility.SpaceFacilities) == true
			? cost * 0.8 : cost;
	}

	/// <summary>
	/// Changes the hull kind, recalculating the derived statistics.
	/// (Original Design SetHull.)
	/// </summary>
	public void SetHull(HullInfo hull)
	{
		Hull = hull;
		Recalculate();
	}

	/// <summary>
	/// Changes the quality, recalculating the derived statistics.
	/// (Original Design SetQuality.)
	/// </summary>
	public void SetQuality(int quality)
	{
		Quality = quality;
		Recalculate();
	}

	/// <summary>
	/// A deep copy, for design refitting. (Original Design Copy.)
	/// </summary>
	public Design Copy()
	{
		// The initializer runs after the constructor's Recalculate, so the copy recalculates again
		// once Quality, Owner and components are in place. Experience, ShipId, Fleet, Refit,
		// CombatGroup and battle state are not carried over, and Structure comes back full.
		var copy = new Design(Hull)
		{
			Name = Name, ClassName = ClassName, Id = Id, Slot = Slot,
			Quality = Quality, Owner = Owner
		};
		for (int slot = 0; slot < SingleSlots; slot++)
			copy._single[slot] = _single[slot]?.Copy();
		for (int list = 0; list < ListSlots; list++)
			copy._lists[list].AddRange(_lists[list].Select(c => c.Copy()));
		copy.Recalculate();
		return copy;
	}

	/// <summary>
	/// Recomputes the cost and hull space figures. (Original
	/// DesignSuperCheck.)
	/// </summary>
	internal void Recalculate()
	{
		// Cost and UsedSpace depend on Owner's advances while RawSpace never does, so a change of
		// Owner needs a recalculation to show in cost and space.
		Cost = 0;
		UsedSpace = 0;
		RawSpace = 0;
		foreach (var component in Components)
		{
			Cost += TechLevels.Cost(component.Tech, Owner) * component.Count;
			UsedSpace += TechLevels.Size(component.Tech, Owner) * component.Count;
			// Original <see cref="SpaceUsedByDevice"/>: the raw size is
			// the tech size without the per-player advance.
			RawSpace += TechLevels.Size(component.Tech, null) * component.Count;
		}
		// QualityFactors[Quality] requires Quality 0 to 7. Example: Hull.Structure 100, Quality 3
		// (1.5) and armor multiplier 2 give 300.0 + 0.5, so MaxStructure is 300. Quality 0 without
		// armor gives 50. Structure is then set to full, discarding damage.
		double factor = QualityFactors[Quality];
		if (_single[ArmorSlot] is { } armor)
			factor *= armor.Tech.StructureMultiplier;
		MaxStructure = X87.ToInt(Hull.Structure * factor + 0.5); // (int)(x + 0.5)
		Structure = MaxStructure;
	}

	/// <summary>
	/// The full cost to build a ship of this design from scratch (new
	/// hull plus all components). (Original ships.c BuildCost.)
	/// </summary>
	public int BuildCost()
	{
		// Example: Hull.Cost 40 at Quality 3 gives 60 before the components' build costs are
		// added.
		int cost = X87.ToInt(Hull.Cost * QualityFactors[Quality]);
		foreach (var component in Components)
			cost += TechLevels.BuildCost(component.Tech, Owner) * component.Count;
		return cost;
	}

	/// <summary>
	/// The current structure as a percentage of the maximum.
	/// (Original ships.c ShipCondition.)
	/// </summary>
	public int ConditionPercent() =>
		MaxStructure >= 1 ? (Structure * 100) / MaxStructure : 0;

	/// <summary>
	/// Carries the combat experience of a design being replaced (a new
	/// hull) onto the new design. (Original ships.c ExperienceTakeOver.)
	/// </summary>
	internal void TakeOver(Design old)
	{
		// Only experience and ShipId move across. Structure, quality and components stay those of
		// this design.
		ExperienceLevel = old.ExperienceLevel;
		ExperiencePoints = old.ExperiencePoints;
		ShipId = old.ShipId;
	}

	/// <summary>
	/// Awards combat experience points, raising the experience level on
	/// the six thresholds (Humanoid races gain 20% faster).
	/// (Original ships.c ExperienceAward.)
	/// </summary>
	public void AddExperience(int points)
	{
		ExperiencePoints += points;
		// The Humanoid bonus only affects the threshold comparison, and the stored points stay
		// unboosted. Example: 850 points give 850 + 170 = 1020, past 1000, so level 2. Without the
		// bonus the level is 1.
		int value = ExperiencePoints;
		if (Owner?.Species.Is(Scope.Humanoid) == true)
			value += (int)(ExperiencePoints * 0.2);
		// Only thresholds strictly exceeded count, so exactly 100 points is still level 0. The
		// result runs 0 to 6, matching the seven-entry level tables, and it falls again if the
		// points ever decrease.
		ExperienceLevel = _experienceSteps.Count(step => value > step);
	}

	/// <summary>
	/// The condition-scaled combat speed of the tactical drive, boosted
	/// 20% for the Instinctive Understanding advance.
	/// (Original ships.c CombatSpeed.)
	/// </summary>
	public double CombatSpeed()
	{
		double speed = 0;
		if (TacticalDrive is { } drive)
			speed = (drive.Condition / 100.0) * drive.Tech.CombatSpeed;
		// Example: a drive speed of 10 at full condition becomes 12.0 with the bonus.
		if (Owner?.Species.Has(Scope.Stealth) == true)
			speed = (speed * 0.2) + speed;
		return speed;
	}

	/// <summary>
	/// The ship's jump range: 0 when no star drive or the hull type
	/// exceeds the drive's rating, else the condition-scaled drive
	/// rating. (Original ships.c ShipGetRange.)
	/// </summary>
	public int DriveRange()
	{
		// A drive rated below Type gives no range at all. Example: Condition 75 and DriveRating 8
		// give 75 × 8 × 0.01 = 6.0, so range 6.
		if (StarDrive is not { } drive || Type > drive.Tech.MaxHullClass)
			return 0;
		return X87.ToInt(drive.Condition * (double)drive.Tech.DriveRating * 0.01);
	}

	// Battle state (original ships.c FleetStartBattle /
	// CleanUpAfterBattle): per-component volleys (Component.VolleyLeft),
	// shield soak (TakeDamage), hull condition.
	public bool InBattle { get; internal set; }
	public int ShieldSoaked { get; internal set; }
	public int BattleCondition { get; internal set; }

	/// <summary>
	/// Starts a battle for this design. (Original ships.c
	/// FleetStartBattle.)
	/// </summary>
	internal void EnterBattle()
	{
		InBattle = true;
		ShieldSoaked = 0;
		// BattleCondition is a truncated snapshot taken at battle start: Structure 149 of 150
		// gives 99. Every weapon starts with one volley per installed unit and no reload pending.
		// Fighters and specials are not reset.
		BattleCondition = ConditionPercent();
		foreach (var weapon in Weapons)
		{
			weapon.VolleyLeft = weapon.Count;
			weapon.ReloadLeft = 0;
		}
	}

	/// <summary>
	/// The combat attack rating of the design. (Original ships.c
	/// ShipShootMe.)
	/// </summary>
	public int CombatAttack()
	{
		// All arithmetic here is integer, truncating toward zero. Example: accuracy 60 at
		// condition 50 gives 30, level 0 adds -20 for 10, and Aggressive adds 10 / 4 = 2 for 12.
		// The result can be negative, and ExperienceLevel must be 0 to 6.
		int attack = Targeting is { } sensor
			? sensor.Tech.SensorAccuracy * sensor.Condition / 100
			: 0;
		attack += _combatExperience[ExperienceLevel];
		if (Owner?.Species.Has(Scope.Aggressive) == true)
			attack += attack / 4;
		return attack;
	}

	/// <summary>
	/// The combat defense rating of the design. (Original ships.c
	/// ShipHitMe.)
	/// </summary>
	public int CombatDefense() => (HullDefense() + EcmRating()) / 2;

	/// <summary>
	/// The hull-based defense rating (hull type, experience,
	/// condition-scaled drive, and the Instinctive Understanding bonus).
	/// (Original ships.c ShipGetHullDefense.)
	/// </summary>
	public int HullDefense()
	{
		// Type must be 0 to 5 and ExperienceLevel 0 to 6. Example: Type 0 (20) at level 3 (10)
		// with a drive DefenseBonus of 20 at condition 50 gives 40, and Stealth adds 4 for 44.
		int defense = _hullDefense[Type] + _experienceDefense[ExperienceLevel];
		if (TacticalDrive is { } drive)
			defense += (drive.Tech.DefenseBonus * drive.Condition) / 100;
		if (Owner?.Species.Has(Scope.Stealth) == true)
			defense += defense / 10;
		return defense;
	}

	/// <summary>
	/// The condition-scaled ECM rating. (Original ships.c
	/// ShipGetEcmRating.)
	/// </summary>
	public int EcmRating()
	{
		// Without ECM the rating is zero, so CombatDefense is then half the hull defense.
		if (_single[EcmSlot] is not { } ecm)
			return 0;
		return ecm.Tech.EcmStrength * ecm.Condition / 100;
	}

	/// <summary>
	/// Absorbs incoming damage into the shield, returning the hull
	/// damage (damage a 50% shield cannot absorb still gets through).
	/// Monsters use a separate shield model. (Original ships.c
	/// TakeDamage.)
	/// </summary>
	internal int ShieldAbsorb(int damage)
	{
		// A missing or zero-condition shield passes the full damage and leaves ShieldSoaked
		// untouched.
		if (Shield is not { } shield)
			return damage;
		double condition = shield.Condition * 0.01;
		if (condition == 0)
			return damage;
		// Original guards: FPU exceptions are masked, so these are
		// the hardware C2 conversions.
		int capacity = X87.ToInt(shield.Tech.ShieldCapacity * condition);
		double percent = shield.Tech.ShieldPercent * condition;
		// The percentage cut comes before the capacity soak. Example: damage 40 with ShieldPercent
		// 50 at condition 100 leaves 20. With capacity 15 and 10 already soaked, 5 more is soaked
		// and 15 reaches the hull.
		if (percent != 0)
			damage = X87.ToInt((1.0 - percent * 0.01) * damage);
		// Capacity is spent across hits until ShieldRegain or EnterBattle lowers ShieldSoaked
		// again.
		if (ShieldSoaked < capacity)
		{
			int delta = Math.Min(damage, capacity - ShieldSoaked);
			damage -= delta;
			ShieldSoaked += delta;
		}
		return damage;
	}

	/// <summary>
	/// Regenerates one round of shield charge, without bringing the
	/// soaked count below zero. (Original ships.c ShieldRegain.)
	/// </summary>
	internal void ShieldRegain()
	{
		if (Shield is { } shield)
		{
			int regen = X87.ToInt(shield.Tech.ShieldRegeneration
				* shield.Condition * 0.01);
			// Math.Min keeps ShieldSoaked at zero or above: 5 soaked with regeneration 8 becomes
			// 0, not -3.
			ShieldSoaked -= Math.Min(ShieldSoaked, regen);
		}
	}

	/// <summary>
	/// The rolled threshold (1..30) a component hit must reach to be
	/// lost directly (approximately 1% per damage point).
	/// (Original ships.c which31.)
	/// </summary>
	internal int ComponentHitThreshold()
	{
		double quality = QualityFactors[Quality];
		if (_single[ArmorSlot] is { } armor)
			quality *= armor.Tech.StructureMultiplier;
		// The chance is floored at 0.01 so zero condition cannot divide by zero. Lower condition
		// or quality gives a higher threshold, up to about 3000.
		double chance = ConditionPercent() * 0.01 * quality;
		if (chance <= 0.01)
			chance = 0.01;
		return X87.ToInt(30 / chance - -0.5); // (int)(x + 0.5)
	}

	/// <summary>
	/// Computes a damage amount over the design for the auto-assign
	/// function (three mode bands plus fighters). (Original ships.c
	/// ShipDamage.)
	/// </summary>
	public int AutoDamage(Func<int, TechInfo> techById)
	{
		// Each of modes 0 to 2 counts only its best band, and the three are summed, so weapons in
		// mode 3 add nothing here. Band totals are truncated with a plain cast rather than
		// X87.ToInt.
		int damage = 0;
		for (int mode = 0; mode < 3; mode++)
		{
			int modeDamage = 0;
			for (int band = 0; band < 3; band++)
			{
				double value = 0;
				foreach (var weapon in Weapons)
				{
					if (weapon.Mode == mode && weapon.Tech.WeaponType != 1)
						value += (weapon.Condition / 100.0)
							* weapon.Tech.Damage[band] * weapon.Count;
				}

				modeDamage = Math.Max(modeDamage, (int)value);
			}

			damage += modeDamage;
		}

		int fighterDamage = 0;
		foreach (var fighter in Fighters)
		{
			// Only fighter bays carry weapons, and a weapon id of 0 means none. Each bay counts
			// the sum of all damage bands of its weapons.
			if (fighter.Tech.Kind != TechKind.FighterBay)
				continue;
			int bays = 0;
			foreach (int weaponId in new[]
			{
				fighter.Tech.FighterWeapon1, fighter.Tech.FighterWeapon2
			})
			{
				if (weaponId != 0)
					bays += techById(weaponId).Damage.Sum();
			}

			fighterDamage += fighter.Operational * bays * 3;
		}

		// Example: mode totals 30, 0 and 10, plus two operational fighters with 12 bay damage (2 ×
		// 12 × 3 = 72), give (40 + 72) / 4 = 28.
		return (damage + fighterDamage) / 4;
	}

	/// <summary>
	/// Whether the design has a weapon that can attack planets
	/// (everything but point defense). (Original ships.c BombTarget.)
	/// </summary>
	public bool CanAttackPlanets =>
		Weapons.Any(w => w.Tech.WeaponType != 0);

	/// <summary>
	/// Applies a bomb hit to a surface-proportional component, returning
	/// the damage left over. (Original ships.c HitOneComponent.)
	/// </summary>
	internal int HitComponent(GameRandom random, int amount)
	{
		// The roll is over RawSpace, which also includes drives, armor and fighters. A roll
		// landing past the listed components hits nothing and returns the full amount. A roll of 0
		// hits the first listed component.
		int value = random.Next(RawSpace);
		var components = new List<Component>();
		foreach (var slot in new[] { SensorSlot, EcmSlot, ShieldSlot })
			if (_single[slot] is { } c)
				components.Add(c);
		components.AddRange(_lists[0]);
		components.AddRange(_lists[2]);
		foreach (var component in components)
		{
			value -= TechLevels.Size(component.Tech, null) * component.Count;
			if (value < 1)
			{
				int remaining = component.Count * component.Tech.HitPoints
					- component.Damage;
				// A component already at full damage absorbs nothing, and the hit does not move on
				// to another component.
				if (remaining == 0)
					return amount;
				int delta = Math.Min(remaining, amount);
				component.Damage += delta;
				return amount - delta;
			}
		}

		return amount;
	}

	/// <summary>
	/// Spreads bomb damage proportionally over every component group,
	/// returning what remains. (Original ships.c SpreadOverComponents.)
	/// </summary>
	internal int SpreadOverComponents(int amount)
	{
		var components = new List<Component>();
		foreach (var slot in new[] { SensorSlot, EcmSlot, ShieldSlot })
			if (_single[slot] is { } c)
				components.Add(c);
		components.AddRange(_lists[0]);
		components.AddRange(_lists[2]);
		int total = components.Sum(c => TechLevels.Size(c.Tech, null) * c.Count);
		if (amount <= 0 || total <= 0)
			return amount;
		int remaining = amount;
		foreach (var component in components)
		{
			// The long product keeps amount × size × count from overflowing int. Shares are
			// truncated: 10 over three components of size 1 gives 3 each, leaving 1 to return. A
			// component at full damage absorbs nothing, and its share comes back too.
			int allocation = (int)(
				(long)amount * TechLevels.Size(component.Tech, null)
				* component.Count / total);
			int delta = Math.Min(
				Math.Max(0,
					component.Count * component.Tech.HitPoints - component.Damage),
				Math.Min(allocation, remaining));
			component.Damage += delta;
			remaining -= delta;
		}

		return remaining;
	}

	/// <summary>
	/// The design strength used to sort the stacked ship lists.
	/// (Original ships.c ShipComputeStrength.)
	/// </summary>
	public int Strength(Func<int, TechInfo> techById)
	{
		int defense = _hullDefense[Type] + _experienceDefense[ExperienceLevel];
		if (TacticalDrive is { } drive)
			defense += drive.Condition * drive.Tech.DefenseBonus / 100;
		if (Owner?.Species.Has(Scope.Stealth) == true)
			defense += defense / 10;
		// The defense uses the HullDefense formula. Current Structure is used, so damaged ships
		// rank lower.
		int damageLevel = (defense + 100) * Structure / 100;
		if (Shield is { } shield)
		{
			double condition = shield.Condition * 0.01;
			damageLevel += X87.ToInt(shield.Tech.ShieldCapacity * condition)
				+ X87.ToInt(Structure * shield.Tech.ShieldPercent * condition * 0.01);
		}

		int firePower = 0;
		// Modes 0 to 3 are counted, and the mode number also selects the damage band, so each mode
		// contributes its own band only.
		for (int mode = 0; mode < 4; mode++)
		{
			double shots = 0;
			foreach (var weapon in Weapons)
			{
				if (weapon.Mode == mode && weapon.Tech.WeaponType != 1)
					shots += (weapon.Condition / 100.0)
						* weapon.Tech.Damage[mode] * weapon.Count;
			}

			firePower += X87.ToInt(shots);
		}

		foreach (var fighter in Fighters)
		{
			int bays = 0;
			if (fighter.Tech.Kind == TechKind.FighterBay)
				foreach (int weaponId in new[]
				{
					fighter.Tech.FighterWeapon1, fighter.Tech.FighterWeapon2
				})
				{
					if (weaponId != 0)
						bays += techById(weaponId).Damage.Sum();
				}

			// Every fighter adds hit points weighted by its defense, but only fighter bays add
			// firepower, at twice the AutoDamage weight.
			damageLevel += fighter.Tech.FighterHitPoints
				* (fighter.Tech.FighterDefense + 100) / 100;
			firePower += fighter.Operational * bays * 6;
		}

		// Example: firepower 60 and damage level 40 give sqrt(100) = 10.
		return X87.ToInt(Math.Sqrt(firePower + damageLevel));
	}

	/// <summary>
	/// The ship condition decision input. (StateHash.)
	/// </summary>
	public void AddTo(StateHash hash)
	{
		// The order of the additions is part of the hash, so reordering or adding fields changes
		// every value. Components follow Components order: single slots by index, then weapons,
		// fighters, specials.
		hash.Add(Id).Add(ShipId).Add(Slot).Add(Type).Add(Quality).Add(Name).Add(ClassName);
		hash.Add(ExperiencePoints).Add(ExperienceLevel)
			.Add(JumpsSinceSupply).Add(InBattle ? 1 : 0)
			.Add(ShieldSoaked).Add(BattleCondition);
		hash.Add(MaxStructure).Add(Structure).Add(Cost).Add(UsedSpace)
			.Add(RawSpace);
		foreach (var component in Components)
			component.AddTo(hash);
	}

	/// <summary>
	/// The hull build quality factors for advanced, perfected,
	/// tomorrow, breakthrough, experimental, cheap, stone and
	/// cybernetic. (Original DesignSuperCheck qualityFactorFixed
	/// table.)
	/// </summary>
	private static readonly double[] QualityFactors =
	{
		0.5, 0.75, 1.0, 1.5, 2.0, 2.0, 1.75, 1.5
	};
}
