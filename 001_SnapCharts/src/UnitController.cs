/*
 * Serves as the base MonoBehaviour for unit controllers: subclasses set the protected action flags
 * and feed throttle, rudder and gun rotation into Element values, which LocalUpdate advances only
 * on an authoritative unit and the IUnitController getters read. Init must run first, because it
 * finds the UnitScript that LocalUpdate and the bearing helpers use. OnSpawned returns inputs to
 * rest, Tune swaps element configs, and static helpers compute bearings and arcs and cache split
 * unit type lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class UnitController : MonoBehaviour, IUnitController
{
	/// <summary>
	/// This cache is shared by every controller and never cleared, so each distinct selector string
	/// is split once, and callers must not change the returned array.
	/// </summary>
	static Dictionary<string, string[]> s_splitUnitTypes = new Dictionary<string, string[]>( 50 );
	
	protected Element _throttle = new Element( 0, Element.Config.Constant( 1, false ) );
	protected Element _rudder = new Element( 0, Element.Config.Constant( 20, false ) );
	protected Element _gunRotation = new Element( 0, Element.Config.SmoothDamp( 1f, 360f, false ) );

	protected float turnMultiplier = 1;
	protected uint _fireActions;
	protected bool IsMainGunActioned;
	protected bool IsSecondaryItemActioned;
	protected bool IsEngineActioned;
	protected bool IsArmorActioned;

	protected float minSteering;
	protected bool _actionReturnHome;
	protected bool _actionTeleport;
	protected bool _actionChill;

	protected int _currentManeuverTargetShortId;
	
	public Vector3 directTargetPos { get; protected set; }
	public float directTargetRotation { get; protected set; }
	public float directTargetAngularSpeed { get; protected set; }

	private string _name;
	private string _label;

	public AnimationCurve leanResponseCurve;

	[HideInInspector]
	public uint inputIdx;

	public UnitScript unitScript;


	public bool IsSlotActioned(EquipmentSlot actionSlot)
	{
		switch (actionSlot)
		{
			case EquipmentSlot.MainGun: return IsMainGunActioned;
			case EquipmentSlot.SecondaryAttack: return IsSecondaryItemActioned;
			case EquipmentSlot.Engine: return IsEngineActioned;
			case EquipmentSlot.Armor: return IsArmorActioned;
			// Any other slot reads as not actioned.
			default:
				return false;
		}
	}

	/// <summary>
	/// An input tuning with OverrideSettings wins over the curve, and with neither the response
	/// stays 1; ps must not be null.
	/// </summary>
	protected float GetLeanResponse( PlayerScript ps, float steerDelta )
	{
		float result = 1f;

		if ( ps.inputTuning != null && ps.inputTuning.OverrideSettings )
		{
			result = ps.inputTuning.CalcRudderResponseToAngle( steerDelta );
		}
		else if ( leanResponseCurve != null )
		{
			result = leanResponseCurve.Evaluate(steerDelta);
		}

		return result;
	}

	public uint getInputIdx()
	{
		return inputIdx;
	}

	protected void SetName(string name)
	{
		_name = name;
		UpdateLabel();
	}

	protected virtual void Awake() {}

	/// <summary>
	/// Puts flags and elements back to the values the field initializers give, so no earlier input
	/// or slew limit carries over.
	/// </summary>
	protected virtual void OnSpawned()
	{
		_fireActions = 0;
		IsMainGunActioned = false;
		IsSecondaryItemActioned = false;
		IsEngineActioned = false;
		IsArmorActioned = false;
		_actionReturnHome = false;
		_actionTeleport = false;
		_actionChill = false;

		_throttle.force( 0f );
		_throttle.setSlewLimit( 1f ); // reset to non-zero, in case of player controller
		_rudder.force( 0f );
		_rudder.setSlewLimit( 20f );
		_gunRotation.force( 0f );
		_gunRotation.setSlewLimit( 1f, 360f );
	}

	public virtual void Init( EntityParams initParams )
	{
		// A null UnitConfig is passed, so overrides of InitWithUnitConfig must handle both paths.
		InitWithUnitConfig( initParams, null );
	}
	
	public virtual void InitWithUnitConfig( EntityParams initParams, UnitConfig unitConfig )
	{
		// _name is set directly, so _label keeps its old value until SetName runs.
		_name = "Controller"; // for debugging

		unitScript = GetComponent<UnitScript>();
    }
	
	public virtual void LocalUpdate(float elapsed)
	{
		// Elements advance only on an authoritative unit; otherwise, and before Init finds the
		// UnitScript, they keep their last value.
		if( unitScript != null && unitScript.isAuthoritative() )
		{
			_throttle.Update(elapsed);
			_rudder.Update(elapsed);
			_gunRotation.Update(elapsed);
		}
	}

	public static string[] GetUnitTypes(string unitTypeSelector)
	{
		string[] split;
		if ( !s_splitUnitTypes.TryGetValue( unitTypeSelector, out split ) )
		{
			split = unitTypeSelector.Split( new char[]{','} );
			s_splitUnitTypes[unitTypeSelector] = split;
		}
		return split;
	}

	public static float getBearingTo(float originRotation, Vector3 origin, Vector3 position)
	{
		Vector3 delta = position - origin;
		// For example, with origin (0,0) and originRotation 0, target (1,0) gives rot 0 and
		// bearing 90, while target (0,1) gives bearing 0, so bearings turn clockwise from +y and
		// subtract the unit's rotation.
		float rot = (Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
		float bearing = 90f - rot - originRotation;

		while (bearing > 180f) bearing -= 360f;
		while (bearing < -180f) bearing += 360f;

		return bearing;
	}

	public static bool IsTargetWithinArc( float startArc, float gap, float targetBearing )
	{
		// The arc starts at startArc and spans gap degrees, and the target's normalized offset
		// from startArc must fall below gap.
		float relativeTargetBearing = VeldeNia.Common.MathPlus.NormalizeAngle0To360( targetBearing - startArc );
		return relativeTargetBearing < gap;
	}

	protected float getBearingTo<T>( T target ) where T : Component
	{
		return this.getBearingTo( target.transform.position );
	}
	protected float getBearingTo(Vector3 position)
	{
		// This uses the UnitScript's current rotation, so Init must have run or unitScript is
		// null.
		Entity eThis = unitScript;

		return getBearingTo(
			eThis.currentRotation,
			this.transform.position,
			position);
	}

	protected float getAbsBearingTo( Vector3 position )
	{
		// Works like getBearingTo but ignores the unit's rotation, giving a world bearing in
		// -180..180.
		Vector3 delta = position - this.transform.position;
		float radians = Mathf.Atan2(delta.y, delta.x);
		float degrees = Mathf.Rad2Deg * radians;
		float bearing = 90f - degrees;
		
		while ( bearing > 180f ) bearing -= 360f;
		while ( bearing < -180f ) bearing += 360f;
		
		return bearing;
	}

	public float getRudder() { return (float)_rudder; }
	public float getGunRotation() { return (float)_gunRotation; }
	public float getThrottle() { return (float)_throttle; }
	public uint getFireActions() { return _fireActions; }
	public virtual uint getFireActions(EquipmentSlot slot) { return 0; }
	public bool getActionReturnHome() { return _actionReturnHome; }
	public bool getActionTeleport() { return _actionTeleport; }
	public int getManeuverTargetShortId() { return _currentManeuverTargetShortId; }
	public bool getActionChill() { return _actionChill; }
	public string getName() { return _name; }
	public virtual string getLabelText() { return _label; }
    
	void UpdateLabel()
	{
		// if you change this don't forget to also change UnitScript.MakeLabelString()
		_label = _name;
	}
	
	public virtual void SendUnitMessage( string message, float radiusLimit = 0f )
	{
	}
	
	public virtual void OnDeath() { }
	public virtual void OnDeactivation() { }
	public virtual void OnTakeDamage() { }
	public virtual bool isDirectMoving() { return false; }

	public void Tune( MovementTuning config )
	{
		_rudder.setConfig( config.rudderConfig );

		_throttle.setConfig( config.throttleConfig );

		_gunRotation.setConfig( config.gunRotationConfig );

		if ( config.leanResponseCurve != null )
			leanResponseCurve = config.leanResponseCurve.GetCurve();

		turnMultiplier = config.turnMultiplier;

		minSteering = config.minSteering;

	}

	public void Tune( InputTuning inputTuning )
	{
		// Only an overriding input tuning changes the elements, and whichever Tune ran last sets
		// their configs.
		if ( inputTuning != null && inputTuning.OverrideSettings )
		{
			_rudder.setConfig( inputTuning.GetRudderConfig() );

			_throttle.setConfig( inputTuning.GetThrottleConfig() );

			_gunRotation.setConfig( inputTuning.GetGunRotationConfig() );
		}
	}

	public virtual bool WantsToGoForward()
	{
		return false;
	}
}
