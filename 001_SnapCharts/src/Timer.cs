/*
 * Counts down a period and reports each time it elapses, carrying the overshoot into the next
 * period so that repeated update calls fire at a steady rate.
 */
using UnityEngine;


public class Timer
{
	public Timer(float period)
	{
		_clock = period;
		_period = period;
	}

	public void reset()
	{
		_clock = _period;
	}

    public void setPeriod(float period)
    {
        _period = period;
    }

	public bool update(float delta)
	{
		var fired = false;
		_clock -= delta;
		if (_clock < 0) {
			fired = true;
			_clock += _period;
		}
		return fired;
	}


	private float _clock;
	private float _period;
}
