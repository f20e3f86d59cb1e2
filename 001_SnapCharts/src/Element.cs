/*
 * Holds a float that moves from current toward target on each Update, in the way its Config sets;
 * the implicit float conversion reads current. setTarget changes the goal, while force jumps to it
 * at once and clears the damping velocity. Config is a struct stored by value, so setSlewLimit
 * changes only this element's copy and getConfig returns a copy.
 */
using UnityEngine;
using VeldeNia.Common;

public class Element {

	private Config config;
	private float current, target;
	private float dampVelocity;

	public Element(float init, Config config) {
		this.Setup(init, config);
	}

	public void Setup(float init, Config config) {
		this.current = this.target = init;
		this.config = config;
	}

	public void Update(float elapsed) {
		switch(config.Mode) {
			case Mode.Instant:
				current = target;
				break;
			case Mode.ConstantMulti:
				float delta = Mathf.Abs(current - target);
				float slew = config.Slew4;
				// Example with ConstantMulti(1, 2, 4, 8, 10): a gap of 1.5 moves at 1 per second,
				// a gap of 5 at 4, and a gap of 9 at 10.
				if(delta < config.Slew1) {
					slew = config.Slew0;
				} else if(delta < config.Slew3) {
					slew = config.Slew2;
				}
				// A zero Slew4 freezes current in this mode even when the near-range speeds are
				// set; circular mode works in degrees and takes the shorter way round.
				current = (config.Slew4 == 0 ? current :
						(config.Circular ?
						Mathf.MoveTowardsAngle(current, target, slew * elapsed) : // Circular version
						Mathf.MoveTowards(current, target, slew * elapsed))); // Linear version
				break;
			case Mode.ConstantSpeed:
				// Slew0 is the rising speed and Slew1 the falling one, but a zero Slew0 freezes
				// current in both directions.
				float speed = current < target ? config.Slew0 : config.Slew1;
				current = (config.Slew0 == 0 ? current :
						(config.Circular ?
						Mathf.MoveTowardsAngle(current, target, speed * elapsed) : // Circular version
						Mathf.MoveTowards(current, target, speed * elapsed))); // Linear version
				break;
			case Mode.SmoothDamp:
				// Slew0 is the smooth time and Slew1 the maximum speed; dampVelocity carries over
				// between calls until force clears it.
				current = (config.Slew0 == 0 ? current :
						(config.Circular ?
						 Mathf.SmoothDampAngle(current, target, ref dampVelocity, config.Slew0, config.Slew1, elapsed) : // Circular version
						 Mathf.SmoothDamp(current, target, ref dampVelocity, config.Slew0, config.Slew1, elapsed))); // Linear version
				break;
		}
	}

	public void setSlewLimit(float slew) {
		config.Slew0 = slew;
		config.Slew1 = slew;
	}

	public void setSlewLimit(float slew0, float slew1) {
		config.Slew0 = slew0;
		config.Slew1 = slew1;
	}

	public void setConfig(Config config) {
		this.config = config;
	}

	public Config getConfig() {
		return config;
	}

	/// <summary>
	/// In circular mode the result is the shortest signed angle from current to target, which has
	/// the same sign as target minus current.
	/// </summary>
	public float currentDelta() {
		if(config.Circular) {
			return Mathf.DeltaAngle(current, target);
		} else {
			return target - current;
		}
	}

	public float getTarget() {
		return target;
	}

	public static implicit operator float(Element x) {
		return x.current;
	}

	/// <summary>
	/// NaN is ignored for the target; in Instant mode the kept target is passed to force.
	/// </summary>
	public void setTarget(float target) {
		if(!float.IsNaN(target)) {
			this.target = target;
		}
		if(config.Mode == Mode.Instant) {
			force(this.target);
		}
	}

	public void force(float value) {
		this.target = value;
		this.current = value;
		this.dampVelocity = 0f;
	}

	/// <summary>
	/// Each slew field means something different per mode, as the factory methods assign them;
	/// Instant leaves them all zero.
	/// </summary>
	public struct Config {
		// Slews for various modes
		public float Slew0, Slew1, Slew2, Slew3, Slew4;
		public bool Circular;
		public Mode Mode;

		public static Config Instant() {
			return new Config {
				Mode = Mode.Instant,
			};
		}

		public static Config Constant(float speed, bool circular = false) {
			return new Config {
				Circular = circular,
				Mode = Mode.ConstantSpeed,
				Slew0 = speed,
				Slew1 = speed,
			};
		}

		public static Config Constant(float speedInc, float speedDec, bool circular) {
			return new Config {
				Circular = circular,
				Mode = Mode.ConstantSpeed,
				Slew0 = speedInc,
				Slew1 = speedDec,
			};
		}

		public static Config SmoothDamp(float time, float maxSpeed, bool circular) {
			return new Config {
				Circular = circular,
				Mode = Mode.SmoothDamp,
				Slew0 = time,
				Slew1 = maxSpeed,
			};
		}

		public static Config ConstantMulti(float speed0, float delta0, float speed1, float delta1, float speedOther, bool circular) {
			return new Config {
				Circular = circular,
				Mode = Mode.ConstantMulti,
				Slew0 = speed0,
				Slew1 = delta0,
				Slew2 = speed1,
				Slew3 = delta1,
				Slew4 = speedOther,
			};
		}
	}

	public enum Mode {
		ConstantSpeed,
		SmoothDamp,
		ConstantMulti,
		Instant
	}
}
