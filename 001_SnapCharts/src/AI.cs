/*
 * Each unit's controller holds its imported state graph and the stores its states read and write:
 * integer variables, named marker positions, received messages and a queue of delayed events. Init
 * resets these stores and enters the first state, but only on the authoritative copy. Each
 * LocalUpdate then advances the state clock, runs delayed events that are due, rechecks
 * transitions whenever the think clock runs out, and then steers, aims and sets the fire mask.
 * Events feed the conditions: they set variables and markers, message other units, spawn, kill and
 * change health. A message sent to a frozen unit waits on that unit's reference until its
 * controller next initialises.
 */
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// Runs the unit's AI states (the unit config's aiStates, a set of namedUnitStates) on the
/// authoritative copy: each step the state's transitions (its own, then its parents') are checked,
/// its move rule steers, its rotate code aims and its action rule fires the guns. Entering a state
/// applies its property updates and resets and runs its events.
/// </summary>
public class AI : ProximityAwareUnitController
{
	/// <summary>
	/// Fallback search range, used when a condition's range is 0 and for every search in Move and
	/// Aim that has no range of its own.
	/// </summary>
	const float RANGE = ProximitySensor.DEFAULT_UNIT_SEARCH_CUTOFF;

	/// <summary>
	/// States[0] is the start state and also the state that the Reset event returns to.
	/// </summary>
	readonly AIStates aiStates = new AIStates();
	/// <summary>
	/// The leaf state being run. Null keeps the AI idle, which is the case on non-authoritative
	/// copies and when the graph has no states.
	/// </summary>
	State current;
	/// <summary>
	/// Seconds since the last EnterState. Time conditions compare against it, and delayed events
	/// store their due time on this clock.
	/// </summary>
	float timeInState;
	/// <summary>
	/// ThinkTime is set by the SetThinkTime event. ThinkClock counts down to the next transition
	/// check, so with a thinkTime of 0.5 transitions are checked every 0.5 s, and with 0 they are
	/// checked on every update.
	/// </summary>
	float thinkTime;
	float thinkClock;
	/// <summary>
	/// Set by OnTakeDamage and cleared on each state entry, so it means damage was taken since
	/// entering this state.
	/// </summary>
	bool tookDamage;
	/// <summary>
	/// Health baseline for ReceivedPercentageDamage. With a mark of 0.8 and health now at 0.55 the
	/// drop is 0.25, so a value of 0.2 holds.
	/// </summary>
	float healthAtMark = 1f;
	/// <summary>
	/// One-shot mount mask set by FireGunNow. It is used for the next update only and then zeroed.
	/// </summary>
	uint fireNow;
	/// <summary>
	/// Seeded from the unit's short id. It drives the weighted transition picks and the speech and
	/// bark picks.
	/// </summary>
	Rng rng;

	/// <summary>
	/// Integer variables set and changed by events. A name that was never set reads as 0 in the
	/// conditions.
	/// </summary>
	readonly Dictionary<string, int> variables = new Dictionary<string, int>();
	readonly Dictionary<string, Vector3> markers = new Dictionary<string, Vector3>();
	readonly HashSet<string> received = new HashSet<string>();
	/// <summary>
	/// Each entry's key is its due time on the timeInState clock.
	/// </summary>
	readonly List<KeyValuePair<float, ModalEvent>> delayedEvents = new List<KeyValuePair<float, ModalEvent>>();

	/// <summary>
	/// True only during an update in which DirectTowardsMarker has a goal. It is reported through
	/// isDirectMoving.
	/// </summary>
	bool directMoving;

	public State CurrentState { get { return current; } }

	public override void InitWithUnitConfig(EntityParams initParams, UnitConfig unitConfig)
	{
		base.InitWithUnitConfig(initParams, unitConfig);
		unitScript.setController(this);
		// The parameter is overwritten with the unit script's own config, and that config is what
		// the state lookup below uses.
		unitConfig = unitScript.unitConfig;
		SetName(unitScript.templateName);
		// the gun follows its target closely
		_gunRotation.setSlewLimit(0.1f, 720f);

		State[] states = null;
		// A missing config, an empty state-set name or an unknown name leaves states as null.
		if (unitConfig != null && !string.IsNullOrEmpty(unitConfig.aiStates) && SBConfig.Instance.namedUnitStates != null)
		{
			SBConfig.Instance.namedUnitStates.TryGetValue(unitConfig.aiStates, out states);
		}
		aiStates.name = unitConfig == null ? null : unitConfig.aiStates;
		aiStates.Import(states, false);

		rng = Rng.Create(unitScript.shortId);
		// Clearing here means variables, markers, messages and pending events from an earlier init
		// don't carry over.
		variables.Clear();
		markers.Clear();
		received.Clear();
		delayedEvents.Clear();
		// A zero clock makes the first authoritative update check transitions at once.
		thinkTime = thinkClock = 0f;
		current = null;
		// only the unit's authoritative copy (the server's) runs its states
		if (aiStates.states.Count > 0 && unitScript.isAuthoritative())
		{
			EnterState(aiStates.states[0]);
		}
		// The parked message is delivered after EnterState, because EnterState clears received and
		// would otherwise drop it.
		UnitReference reference = unitScript.Reference;
		if (reference != null && reference.pendingAIMessage != null)
		{
			Receive(reference.pendingAIMessage);
			reference.pendingAIMessage = null;
		}
	}

	/// <summary>A message sent to this unit (an event's Send), seen by the Receive conditions until the state changes.</summary>
	public void Receive(string message)
	{
		// Received is a set, so a message sent twice counts once.
		received.Add(message);
	}

	public override void OnTakeDamage()
	{
		// ReceivedDamage holds from this point until the next state entry.
		tookDamage = true;
	}

	public override bool isDirectMoving()
	{
		return directMoving;
	}

	public override void LocalUpdate(float elapsed)
	{
		base.LocalUpdate(elapsed);
		if (current == null || unitScript == null || !unitScript.isAuthoritative())
		{
			return;
		}
		// The clock advances before delayed events run, so an event that falls due this frame runs
		// before any transition check.
		timeInState += elapsed;
		RunDelayedEvents();

		thinkClock -= elapsed;
		if (thinkClock <= 0f)
		{
			// The clock reloads from thinkTime only when it expires, so a new thinkTime takes
			// effect after the current countdown ends.
			thinkClock = thinkTime;
			State next = NextState();
			if (next != null)
			{
				EnterState(next);
			}
		}

		// Steering, aiming and firing run on every update, not only on think ticks, and they use
		// the rules of the state in force after any transition.
		Move(RuleOf(s => s.moveRule), elapsed);
		ActionRule action = RuleOf(s => s.actionRule);
		// FireGunNow's mask fires for this update only. A Normal action rule replaces it with
		// every mount.
		_fireActions = fireNow;
		fireNow = 0;
		if (action != null && action.code == ActionCode.Normal)
		{
			_fireActions = AllMounts();
		}
		IsMainGunActioned = _fireActions != 0;
	}

	/// <summary>The rule of the state, else of the nearest parent that has one.</summary>
	T RuleOf<T>(System.Func<State, T> rule) where T : class
	{
		for (State s = current; s != null; s = aiStates.stateParents.GetDefault(s, null))
		{
			T found = rule(s);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}

	uint AllMounts()
	{
		int count = unitScript.GetGunMounts().Count;
		// Gives one bit per mount: with 3 mounts it returns (1 << 3) - 1 = 7. With 32 or more
		// mounts it returns every bit, since C# takes shift counts modulo 32 and 1u << 32 would
		// give 1, not 0.
		return count >= 32 ? uint.MaxValue : (1u << count) - 1u;
	}

	#region states

	/// <summary>The first transition whose condition holds, of the state and then of its parents.</summary>
	State NextState()
	{
		for (State s = current; s != null; s = aiStates.stateParents.GetDefault(s, null))
		{
			if (s.transitions == null)
			{
				continue;
			}
			foreach (Transition transition in s.transitions)
			{
				if (!Holds(transition))
				{
					continue;
				}
				string toState = transition.toState;
				// A ChooseTransition picks its target state from its options by weight, and the
				// pick overrides the transition's own toState.
				if (transition.code == ConditionCode.ChooseTransition && transition.options != null)
				{
					toState = RandomPlus.PickRandomWeighted(transition.options, o => o.weight, ref rng).toState;
				}
				State next;
				if (toState != null && aiStates.statesByName.TryGetValue(toState, out next))
				{
					return next;
				}
				// An unknown or null target only logs a warning, and the scan moves on to the next
				// transition.
				Jot.Warn(aiStates.name, "has no state", toState);
			}
		}
		return null;
	}

	void EnterState(State state)
	{
		// Per-state facts are reset on entry. Pending delayed events from the old state are
		// dropped and messages it received are forgotten.
		timeInState = 0f;
		tookDamage = false;
		healthAtMark = unitScript.getHealth();
		received.Clear();
		delayedEvents.Clear();
		// a state with substates runs down to its first leaf, entering each on the way
		for (State s = state; ; s = s.substates[0])
		{
			// Every level on the way to the leaf runs its own entry updates, resets and events.
			// timeInState is 0 for all of them, so their delays all count from this entry.
			current = s;
			RunEntry(s);
			if (s.substates == null || s.substates.Length == 0)
			{
				break;
			}
		}
		// After the loop, current is the leaf reached through each first substate.
		Jot.Msg("ai", unitScript, "enters", current.name);
		GameServer.Instance.SendAIDebug(this);
	}

	void RunEntry(State state)
	{
		// Entry runs in a fixed order: stat changes first, then stat resets, then events.
		if (state.updates != null)
		{
			foreach (PropertyUpdate update in state.updates)
			{
				unitScript.ChangeStat(update.name, update.value);
			}
		}
		if (state.resets != null)
		{
			foreach (PropertyReset reset in state.resets)
			{
				unitScript.ResetStat(reset.name);
			}
		}
		if (state.events != null)
		{
			foreach (ModalEvent ev in state.events)
			{
				if (ev.delay > 0f)
				{
					// A delay of 2 s applied at entry, when timeInState is 0, gives a due time of
					// 2 s.
					delayedEvents.Add(new KeyValuePair<float, ModalEvent>(timeInState + ev.delay, ev));
				}
				else
				{
					RunEvent(ev);
				}
			}
		}
	}

	void RunDelayedEvents()
	{
		for (int i = 0; i < delayedEvents.Count; ++i)
		{
			if (delayedEvents[i].Key <= timeInState)
			{
				ModalEvent ev = delayedEvents[i].Value;
				// Stepping i back after RemoveAt keeps the next entry from being skipped when the
				// list shifts left.
				delayedEvents.RemoveAt(i--);
				RunEvent(ev);
			}
		}
	}

	public string DebugText()
	{
		MoveRule move = RuleOf(s => s.moveRule);
		ActionRule action = RuleOf(s => s.actionRule);
		// Shows the template, id, current leaf and effective move and action rules, or "none"
		// where no state up the chain has one.
		return string.Format("{0} {1} state {2} move {3} action {4}", unitScript.templateName, unitScript.shortId,
			current.name, move == null ? "none" : move.ToString(), action == null ? "none" : action.ToString());
	}

	#endregion

	#region conditions

	bool Holds(Condition c)
	{
		// Codes not listed below make a condition false.
		switch (c.code)
		{
			case ConditionCode.Auto: return true;
			// ChooseTransition always holds here. Its target is picked in NextState.
			case ConditionCode.ChooseTransition: return true;
			case ConditionCode.Time: return timeInState >= c.value;
			// Proximity checks pass their value through Range, so a value of 0 searches the
			// sensor's whole range.
			case ConditionCode.EnemyNear: return proximity.NearestEnemy(null, Range(c.value)) != null;
			case ConditionCode.NoEnemyNear: return proximity.NearestEnemy(null, Range(c.value)) == null;
			case ConditionCode.AllyNear: return proximity.NearestAlly(null, Range(c.value)) != null;
			case ConditionCode.NoAllyNear: return proximity.NearestAlly(null, Range(c.value)) == null;
			case ConditionCode.TypeNear: return proximity.NearestUnit(c.name, Range(c.value)) != null;
			case ConditionCode.NoTypeNear: return proximity.NearestUnit(c.name, Range(c.value)) == null;
			case ConditionCode.HealthBelow: return unitScript.getHealth() < c.value;
			case ConditionCode.HealthAbove: return unitScript.getHealth() > c.value;
			// A marker that isn't set makes both NearMarker and FarMarker false.
			case ConditionCode.NearMarker: return markers.ContainsKey(c.name) && Distance(markers[c.name]) <= c.value;
			case ConditionCode.FarMarker: return markers.ContainsKey(c.name) && Distance(markers[c.name]) > c.value;
			// A unit with no parent fails both NearParent and FarParent.
			case ConditionCode.NearParent: return unitScript.GetParent() != null && Distance(unitScript.GetParent().transform.position) <= c.value;
			case ConditionCode.FarParent: return unitScript.GetParent() != null && Distance(unitScript.GetParent().transform.position) > c.value;
			case ConditionCode.ChildrenAboveOrEqual: return unitScript.GetNumChildren() >= c.value;
			case ConditionCode.ChildrenBelow: return unitScript.GetNumChildren() < c.value;
			case ConditionCode.CountableChildrenAboveOrEqual: return Countable(unitScript.GetChildren()) >= c.value;
			case ConditionCode.CountableChildrenBelow: return Countable(unitScript.GetChildren()) < c.value;
			case ConditionCode.FamilyAboveOrEqual: return unitScript.GetWholeFamily().Count >= c.value;
			case ConditionCode.FamilyBelow: return unitScript.GetWholeFamily().Count < c.value;
			case ConditionCode.CountableFamilyAboveOrEqual: return Countable(unitScript.GetWholeFamily()) >= c.value;
			case ConditionCode.CountableFamilyBelow: return Countable(unitScript.GetWholeFamily()) < c.value;
			case ConditionCode.Receive: return received.Contains(c.name);
			// An unset variable reads as 0, so VariableBelow 1 holds until the variable is set.
			case ConditionCode.VariableAboveOrEqual: return variables.GetDefault(c.name, 0) >= c.value;
			case ConditionCode.VariableBelow: return variables.GetDefault(c.name, 0) < c.value;
			case ConditionCode.EnemyWithinArc: return EnemyWithinArc(c);
			case ConditionCode.EnemyNotWithinArc: return !EnemyWithinArc(c);
			// InEvent holds while any delayed event of this state is still pending.
			case ConditionCode.InEvent: return delayedEvents.Count > 0;
			case ConditionCode.ReceivedDamage: return tookDamage;
			case ConditionCode.ReceivedPercentageDamage: return healthAtMark - unitScript.getHealth() >= c.value;
			// And over an empty list holds and Or over an empty list fails, because each loop
			// returns only on its first deciding subcondition.
			case ConditionCode.And:
				foreach (Condition sub in c.subconditions)
				{
					if (!Holds(sub)) return false;
				}
				return true;
			case ConditionCode.Or:
				foreach (Condition sub in c.subconditions)
				{
					if (Holds(sub)) return true;
				}
				return false;
			default:
				return false;
		}
	}

	/// <summary>A range of 0 is the sensor's whole range.</summary>
	static float Range(float value)
	{
		return value > 0f ? value : RANGE;
	}

	float Distance(Vector3 position)
	{
		return (position - transform.position).XY().magnitude;
	}

	static int Countable(IList<UnitScript> units)
	{
		int count = 0;
		for (int i = 0; i < units.Count; ++i)
		{
			// Counts only units whose config marks them as countable.
			if (units[i].unitConfig.isCountable) count++;
		}
		return count;
	}

	/// <summary>An enemy within valueR (else the sensor's range) whose bearing lies in the arc of
	/// value2 degrees clockwise from value.</summary>
	bool EnemyWithinArc(Condition c)
	{
		foreach (UnitReference enemy in proximity.EnemiesWithinRange(Range(c.valueR)))
		{
			if (IsTargetWithinArc(c.value, c.value2, getBearingTo(enemy.Instance.transform.position)))
			{
				return true;
			}
		}
		return false;
	}

	#endregion

	#region moving and aiming

	/// <summary>Steers by the move rule and aims by its rotate code.</summary>
	void Move(MoveRule rule, float elapsed)
	{
		// DirectMoving is reset on each call, so it stays true only while a direct goal exists.
		directMoving = false;
		float rudder = 0f, throttle = 0f;
		UnitScript target = null;
		Vector3? goal = null;
		bool away = false;
		if (rule != null)
		{
			switch (rule.code)
			{
				case MoveCode.PursueAny:
					target = proximity.NearestEnemy(null, RANGE);
					throttle = 1f;
					break;
				case MoveCode.EvadeAny:
					target = proximity.NearestEnemy(null, RANGE);
					away = true;
					throttle = 1f;
					break;
				case MoveCode.KeepDistanceAny:
					target = proximity.NearestEnemy(null, RANGE);
					// KeepDistanceAny backs away inside rule.value and closes in beyond it. With a
					// value of 10, an enemy 6 away makes the unit flee.
					away = target != null && Distance(target.transform.position) < rule.value;
					throttle = 1f;
					break;
				case MoveCode.EscortUnitType:
				case MoveCode.WingmanUnitType:
				case MoveCode.FollowUnitType:
					target = proximity.NearestAlly(GetUnitTypes(rule.name), RANGE);
					// The follow modes stop, with throttle 0, once they are within rule.value of
					// the ally, or when no ally is found.
					throttle = target != null && Distance(target.transform.position) > rule.value ? 1f : 0f;
					break;
				case MoveCode.TowardsMarker:
				case MoveCode.PatrolMarker:
				case MoveCode.DirectTowardsMarker:
				case MoveCode.OrbitMarker:
					// Without the marker the goal stays unset, so the rudder stays 0 and the unit
					// drives straight at full throttle.
					if (markers.ContainsKey(rule.name ?? string.Empty))
					{
						goal = markers[rule.name];
					}
					throttle = 1f;
					break;
				case MoveCode.Rotate:
					rudder = rule.value;
					break;
				case MoveCode.RotateToAbsAngle:
					// DeltaAngle gives the shortest signed turn, so a heading of 350 and a target
					// of 10 give 20, not -340.
					rudder = Steer(Mathf.DeltaAngle(unitScript.currentRotation, rule.value));
					break;
			}
		}
		// An enemy or ally target supplies the goal. These are never the marker modes, so target
		// and marker never compete.
		if (target != null)
		{
			goal = target.transform.position;
		}
		if (goal.HasValue)
		{
			float bearing = getBearingTo(goal.Value);
			if (rule.code == MoveCode.OrbitMarker)
			{
				// circle the marker at the rule's distance: across it, leaning in or out
				bearing += Distance(goal.Value) > rule.value ? -60f : -120f;
			}
			// Fleeing adds 180 degrees and rewraps the angle: a bearing of 30 becomes 210, wraps
			// to -150 and clamps to a full -1 rudder.
			rudder = Steer(away ? Mathf.DeltaAngle(0f, bearing + 180f) : bearing);
			if (rule.code == MoveCode.DirectTowardsMarker)
			{
				directMoving = true;
				directTargetPos = goal.Value;
				directTargetRotation = getAbsBearingTo(goal.Value);
				directTargetAngularSpeed = unitScript.maxTurnRate;
			}
		}
		_rudder.setTarget(rudder);
		_throttle.setTarget(throttle);
		Aim(rule, target, elapsed);
	}

	/// <summary>Full rudder from 30 degrees off.</summary>
	static float Steer(float bearing)
	{
		// A bearing of 15 degrees gives a rudder of 0.5, and anything past 30 degrees either way
		// gives a full rudder.
		return Mathf.Clamp(bearing / 30f, -1f, 1f);
	}

	void Aim(MoveRule rule, UnitScript target, float elapsed)
	{
		float heading = unitScript.currentRotation;
		float aim = heading;
		float aimNow = _gunRotation.getTarget();
		// With no rule the aim stays on the current heading. AtRate adds to the gun's current
		// target, so the gun sweeps continuously.
		switch (rule == null ? RotateCode.None : rule.rotateCode)
		{
			case RotateCode.ByAngle: aim = heading + rule.rotateValue; break;
			case RotateCode.ToAbsAngle: aim = rule.rotateValue; break;
			case RotateCode.AtRate: aim = aimNow + rule.rotateValue * elapsed; break;
			case RotateCode.TowardsTarget:
				if (target != null) aim = getAbsBearingTo(target.transform.position);
				break;
			case RotateCode.TowardsNearestEnemy:
				UnitScript enemy = proximity.NearestEnemy(null, RANGE);
				if (enemy != null) aim = getAbsBearingTo(enemy.transform.position);
				break;
		}
		// the gun turns the short way round
		_gunRotation.setTarget(aimNow + Mathf.DeltaAngle(aimNow, aim));
	}

	#endregion

	#region events

	void RunEvent(ModalEvent ev)
	{
		switch (ev.code)
		{
			case EventCode.GunSleep:
			case EventCode.GunAwake:
				foreach (GunMountInfo mount in unitScript.GetGunMounts())
				{
					// An event with an empty name affects every mount, and a named event affects
					// only the mount with that name.
					if (string.IsNullOrEmpty(ev.name) || mount.mountName == ev.name)
					{
						mount.SetSleep(ev.code == EventCode.GunSleep);
					}
				}
				break;
			case EventCode.FireGunNow:
				fireNow = AllMounts();
				break;
			case EventCode.SetMarker:
				// The offset is an angle and distance from the unit, with the angle taken relative
				// to the unit's current rotation when isRelative is set.
				Vector3 offset = ev.offset == null ? Vector3.zero : OffsetConfig.PosFromAngle((ev.offset.isRelative ? unitScript.currentRotation : 0f) + ev.offset.angle, ev.offset.distance);
				// A null name is stored under the empty string, which lets a rule with a null name
				// find it, as the move code does.
				markers[ev.name ?? string.Empty] = transform.position + offset;
				break;
			case EventCode.RemoveMarker:
				markers.Remove(ev.name ?? string.Empty);
				break;
			case EventCode.Die:
				unitScript.DieFromAI(ev.value);
				break;
			case EventCode.SelfDestruct:
				unitScript.SelfDestructFromAI(ev.value);
				break;
			case EventCode.Send:
				foreach (UnitScript member in unitScript.GetWholeFamily())
				{
					SendTo(member.Reference, ev.name);
				}
				break;
			case EventCode.SendToNear:
				var near = new List<UnitReference>();
				// The broadcast radius is the event's value, where 0 means the sensor's whole
				// range.
				GameServer.Instance.FindUnitsWithinBall(transform.position, Range(ev.value), ref near);
				foreach (UnitReference unit in near)
				{
					SendTo(unit, ev.name);
				}
				break;
			case EventCode.Spawn:
				Spawn(ev);
				break;
			case EventCode.SetThinkTime:
				thinkTime = ev.value;
				break;
			case EventCode.Speech:
				Speak(ev);
				break;
			case EventCode.VariableSet:
				// Float values are truncated to ints, so 2.9 sets the variable to 2.
				variables[ev.name] = (int)ev.value;
				break;
			case EventCode.VariableAdd:
				variables.IncValue(ev.name, (int)ev.value);
				break;
			case EventCode.VariableSubtract:
				variables.IncValue(ev.name, -(int)ev.value);
				break;
			case EventCode.KillFamily:
				Kill(unitScript.GetWholeFamily());
				break;
			case EventCode.KillChildren:
				Kill(unitScript.GetChildren());
				break;
			case EventCode.KillDescendants:
				Kill(Descendants(unitScript, new List<UnitScript>()));
				break;
			case EventCode.AdjustHealthBy:
				// Health is capped at 1 going up. A negative value lowers health with no floor
				// applied here.
				unitScript.setHealth(Mathf.Min(1f, unitScript.getHealth() + ev.value));
				break;
			case EventCode.AdjustHealthTo:
				unitScript.setHealth(ev.value);
				break;
			case EventCode.InstantEffect:
				GameServer.Instance.TriggerInstantEffect(unitScript, ev.name, ev.offset == null ? Vector3.zero : ev.offset.pos, ev.scale);
				break;
			case EventCode.SetDamageReceivedMultiplier:
				unitScript.setDamageReceivedMultiplier(ev.value);
				break;
			case EventCode.MarkStartOfReceivedPercentageDamage:
				healthAtMark = unitScript.getHealth();
				break;
			case EventCode.Reset:
				// Reset re-enters the first state, which clears the state clock, messages and
				// pending delays.
				EnterState(aiStates.states[0]);
				break;
			default:
				Jot.Warn(aiStates.name, "event not run:", ev.code);
				break;
		}
	}

	/// <summary>A frozen unit gets the message when it wakes.</summary>
	static void SendTo(UnitReference unit, string message)
	{
		if (unit == null)
		{
			return;
		}
		if (unit.IsFreezeDried)
		{
			// Only one message is parked per frozen unit, so a later send overwrites an earlier
			// one.
			unit.pendingAIMessage = message;
			return;
		}
		// Units without an AI component ignore the message.
		AI ai = unit.Instance.GetComponent<AI>();
		if (ai != null)
		{
			ai.Receive(message);
		}
	}

	/// <summary>Up to the event's number of units of its template, no more children than maxChildren
	/// (when set), spawned now when isImmediate, else at the server's next step.</summary>
	void Spawn(ModalEvent ev)
	{
		// Values below 1 still spawn one unit.
		int number = Mathf.Max(1, (int)ev.value);
		if (ev.maxChildren > 0)
		{
			// With maxChildren 5, 3 existing children and 1 spawn of this type already queued, the
			// spawn is capped at 1.
			number = Mathf.Min(number, ev.maxChildren - unitScript.GetNumChildren() - GameServer.Instance.CountQueuedSpawnsOfType(unitScript, ev.name));
		}
		if (number <= 0)
		{
			return;
		}
		Dictionary<string, int> vars = null;
		if (ev.spawnParams != null)
		{
			vars = new Dictionary<string, int>();
			foreach (SpawnParam param in ev.spawnParams)
			{
				int old = vars.GetDefault(param.name, 0);
				// Params apply in order to a running value that starts at 0: Add and Subtract
				// change it, and any other mod sets it. So Set 5 followed by Add 2 gives 7.
				vars[param.name] = param.mod == VariableChangeCode.Add ? old + param.value : param.mod == VariableChangeCode.Subtract ? old - param.value : param.value;
			}
		}
		// An event with no offset spawns at the default offset.
		SpawnRequest request = SpawnRequest.Get(unitScript, ev.name, number, ev.offset ?? OffsetConfig.Default, vars);
		if (ev.isImmediate)
		{
			GameServer.Instance.SpawnImmediatelyFromAI(request);
		}
		else
		{
			GameServer.Instance.QueueSpawnFromAI(request);
		}
	}

	/// <summary>One of the event's speech options by weight, its text or a bark of its key, said to
	/// the players nearby.</summary>
	void Speak(ModalEvent ev)
	{
		if (ev.speechOptions == null || ev.speechOptions.Length == 0)
		{
			return;
		}
		SpeechOption option = RandomPlus.PickRandomWeighted(ev.speechOptions, o => o.weight, ref rng);
		// Non-localized text wins, and otherwise a bark is drawn for the option's key. If both
		// come out empty, nothing is said.
		string text = !string.IsNullOrEmpty(option.nonLocalizedText) ? option.nonLocalizedText : TextMachine.GetBark(option.barkKey, ref rng);
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		// A positive event value sets how long the line shows, and otherwise the duration is
		// derived from the text.
		float lifetime = ev.value > 0f ? ev.value : QuestManager.GetDialogueLifetime(text);
		GameServer.Instance.EntHand.SendToNearbyPlayers(ChannelIndex.BaseReliable, transform.position,
			GeneratedDispatcher.Pack_ClientShowUnitChat(unitScript.shortId, text, lifetime, option.format, option.portrait, option.audio));
	}

	void Kill(IList<UnitScript> units)
	{
		// The loop runs over a snapshot, so changes to the source list during flagging don't
		// affect which units are flagged.
		foreach (UnitScript unit in new List<UnitScript>(units))
		{
			GameServer.Instance.flagUnitForKilling(unit, new KillInfo(KillReason.DestroyedKillFamily, unit.currentPos));
		}
	}

	/// <summary>
	/// Walks depth-first, adding each child before that child's own descendants.
	/// </summary>
	static List<UnitScript> Descendants(UnitScript unit, List<UnitScript> result)
	{
		foreach (UnitScript child in unit.GetChildren())
		{
			result.Add(child);
			Descendants(child, result);
		}
		return result;
	}

	#endregion
}
