using UnityEngine;

/// <summary>
/// Reads touches each frame into rudder, superspeed, fire and power-up values that callers poll
/// through the getters. The left 60% of the screen steers and the rest fires, with three steering
/// modes selectable by on-screen buttons.
/// </summary>
public class MobileInput : MonoBehaviour {

	/// <summary>
	/// Constant angle the touch direction is measured against.
	/// </summary>
	private const float STEER_ANGLE = 90.0f;
	/// <summary>
	/// Rotated drag distance above which superspeed turns on.
	/// </summary>
	private const float SUPERSPEED_ON_THRESHOLD = 60.0f;
	/// <summary>
	/// Rotated drag distance below which superspeed turns off.
	/// </summary>
	private const float SUPERSPEED_OFF_THRESHOLD = -30.0f;
	/// <summary>
	/// Divides the x coordinate to convert pixels to the rudder value.
	/// </summary>
	private const float RUDDER_SCALE = 40.0f;
	/// <summary>
	/// Fudge factor to add to any x coordinate away from the x origin.
	/// </summary>
	private const float RUDDER_DEADBAND = 20.0f;

	/// <summary>
	/// Smoothed drag velocity above which superspeed turns on.
	/// </summary>
	private const float SUPERSPEED_ON_VEL_THRESHOLD = 80.0f;
	/// <summary>
	/// Smoothed drag velocity below which superspeed turns off.
	/// </summary>
	private const float SUPERSPEED_OFF_VEL_THRESHOLD = -40.0f;
	/// <summary>
	/// Divides the x velocity minus the deadband to convert to the rudder value.
	/// </summary>
	private const float RUDDER_VEL_SCALE = 100.0f;
	/// <summary>
	/// Fudge factor to subtract from any x velocity value away from the x origin.
	/// </summary>
	private const float RUDDER_VEL_DEADBAND = 0.1f;

	/// <summary>
	/// Minimum drag distance from the down touch position before Mario Mode steers.
	/// </summary>
	private const float MINIMUM_MARIO_MOVEMENT = 20.0f;

	/// <summary>
	/// Used by Mario Mode to scale to the rudder value.
	/// </summary>
	private const float RUDDER_PROPORTION = 0.1f;
	/// <summary>
	/// Used by Mario Mode to scale to the indicator alpha value.
	/// </summary>
	private const float ALPHA_PROPORTION = 0.03f;

	/// <summary>
	/// Number of selectable touch modes.
	/// </summary>
	private const int NUM_MODES = 3;
	
	/// <summary>
	/// Finger id of the current steering touch, or -1 if none.
	/// </summary>
	private int lastSteerTouch;
	/// <summary>
	/// Filtered deltaPosition vector.
	/// </summary>
	private Vector2 smoothed;

	/// <summary>
	/// Tells whether or not to send firing=true.
	/// </summary>
	private bool firing = false;
	/// <summary>
	/// Tells whether or not to send powerup=true.
	/// </summary>
	private bool powerup = false;
	/// <summary>
	/// SuperSpeed indicator.
	/// </summary>
	private bool superspeed = false;
	/// <summary>
	/// Rudder value.
	/// Default is zero, and positive values produce greater clockwise rotation.
	/// </summary>
	private float rudder = 0.0f;

	/// <summary>
	/// Active touch rudder mode (index into modeNames).
	/// </summary>
	private int mode;
	/// <summary>
	/// The initial (or last recorded) down touch position.
	/// </summary>
	private Vector2 downPosition;
	public readonly string[] modeNames = {"Relative", "Velocity", "Mario"};
	/// <summary>
	/// Gui button placement
	/// </summary>
	private float buttonX = 0;
	private float buttonY = 0;
	private float buttonSize = 0;
    public Font guiFont;
	public Texture2D powerupButton;

	private GameObject headingMarker = null;

	/// <summary>
	/// Set default values.
	/// </summary>
	private void Start () {
		// -1 means no finger owns steering, so the next Began touch in the steer area claims it.
		lastSteerTouch = -1;
		smoothed = new Vector2 (0f, 0f);
		firing = false;
		superspeed = false;
		rudder = 0.0f;
		// Starts in Mario mode, index 2 of modeNames.
		mode = 2;
	}
	
	/// <summary>
	/// Layout helpers for the mode buttons.
	/// </summary>
	private float getAvailableWidth() {
		return Screen.width * 0.5f;
	}
	private float getPadWidth() {
		// A row is three 4-pad buttons plus two 1-pad gaps, 14 of 17 pads. For a 1700 px screen:
		// pad 50, button 200.
		return getAvailableWidth () / 17;
	}
	private float getButtonWidth() {
		return getPadWidth () * 4;
	}
	private Vector2 elementPosition( int index ) {
		// Starts the row a quarter of the screen in, so with 1700 px the buttons sit at x = 425,
		// 675, 925.
		float x = (Screen.width - getAvailableWidth ()) * 0.5f;
		float xStep = getPadWidth ();
		float buttonWidth = getButtonWidth ();
		float left = x + index * xStep + index * buttonWidth;
		float top = 30.0f;
		return new Vector2 (left, top);
	}

	/// <summary>
	/// A Unity GUI for Touch Pad display.
	/// </summary>
	private void OnGUI() {
		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {

			// The button size, x and y stay 0 until the first mobile OnGUI, so before that no
			// touch can hit the power-up button.
			buttonSize = Screen.height  * 0.2f;

			buttonX = Screen.width - buttonSize - 10;
			// GUI y runs top-down while touch y runs bottom-up. Centring the button vertically
			// makes both spaces give the same rect, which OtherTouch relies on.
			buttonY = (Screen.height - buttonSize) / 2.0f;
			GUI.BeginGroup(new Rect(buttonX, buttonY, buttonSize, buttonSize));
			GUI.DrawTexture (new Rect (0, 0, buttonSize, buttonSize), powerupButton);
			GUI.EndGroup();
				
			GUIStyle inactive = new GUIStyle(GUI.skin.button);
			GUIStyle active = new GUIStyle(GUI.skin.button);
			inactive.font = guiFont;
			inactive.fontSize = 14;
			inactive.contentOffset = new Vector2(0.0f, 3.0f);
			inactive.normal.textColor = new Color (0.7f, 0.7f, 0.7f, 1.0f);
			active.font = guiFont;
			active.fontSize = 14;
			active.contentOffset = new Vector2(0.0f, 3.0f);
			active.normal.textColor = new Color (0.9f, 0.9f, 0.9f, 1.0f);

            GUIStyle style = inactive;
			float width = getButtonWidth();
			float height = 40.0f;
			
			
			for (var i = 0; i < NUM_MODES; ++i) {

				var pos = elementPosition(i);
				style = (mode == i) ? active : inactive;
				// Integer division: "Relative" gives 144/8 = 18, capped to 14. Only names over 10
				// characters shrink.
				int size = (int)Mathf.Min(14, 144 / modeNames[i].Length);
				style.fontSize = size;
				
				if (GUI.Button(new Rect(pos.x, pos.y, width, height), modeNames[i], style)) {
					mode = i;
				}
			}
		}
    }

	/// <summary>
	/// Resets the per-frame flags and dispatches all touches.
	/// </summary>
	private void Update() {

		firing = false;
		powerup = false;

		// Default rudder value is zero.
		if (mode == 0){
			rudder = 0.0f;
		}

		//touch code
		for (int i = 0; i < Input.touchCount; i++) {
			Vector2 pos = Input.GetTouch(i).position;

			// The steer/fire split is by horizontal position, checked per touch every frame.
			// The finger that owns steering stays with the steer handler wherever it moves.
			if (pos.x < Screen.width * 0.6f || Input.GetTouch(i).fingerId == lastSteerTouch)
			{
				SteerTouch(Input.GetTouch(i));
			}
			else
			{
				OtherTouch(Input.GetTouch(i));
			}
		}
	}

	/// <summary>
	/// Tracks the steering touch, regardless of touch mode.
	/// Work is done in other methods.
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void SteerTouch( Touch touch )
	{
		if (touch.phase == TouchPhase.Canceled || touch.phase == TouchPhase.Ended)
		{
			// Only the owning finger's release clears steering. Other fingers ending in the steer
			// area fall through and are ignored.
			if (touch.fingerId == lastSteerTouch) 
			{
				lastSteerTouch = -1;
				rudder = 0.0f;
				superspeed = false;
				if (headingMarker != null) {
					headingMarker.GetComponent<Renderer>().enabled = false;
				}
				return;
			}
		}

		// A second finger landing while one already steers does not take over.
		if (touch.phase == TouchPhase.Began && lastSteerTouch == -1)
		{
			downPosition = touch.position;
			lastSteerTouch = touch.fingerId;
		}
		if (touch.fingerId == lastSteerTouch) {
			switch (mode) {

			case 0:
				RelativeMode( touch );
				break;
		
			case 1:
				VelocityMode( touch );
				break;

			case 2:
				MarioAMode( touch );
				break;

			case 3:
				MarioBMode( touch );
				break;
			}
		}
	}

	/// <summary>
	/// Velocity mode touch input handling.
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void VelocityMode( Touch touch )
	{
		// Converts pixels per frame into pixels per second, so thresholds do not depend on frame
		// rate.
		Vector2 deltaPosition = touch.deltaPosition / Time.deltaTime;
		
		// Rotate by a quarter turn
		float angle = 1.5707961f;
		
		// A quarter turn gives x ≈ -delta.y and y ≈ delta.x. The angle is just under π/2, so cos
		// is tiny but not zero.
		float x = deltaPosition.x * Mathf.Cos (angle) - deltaPosition.y * Mathf.Sin (angle);
		float y = deltaPosition.y * Mathf.Cos (angle) + deltaPosition.x * Mathf.Sin (angle);
		
		// Exponential smoothing: each frame keeps 80% of the old value and takes 20% of the new
		// sample.
		smoothed = smoothed * 0.8f + new Vector2(x, y) * 0.2f;

		// Hysteresis: superspeed turns on above 80 and off below -40, and keeps its state in
		// between.
		if (smoothed.y > SUPERSPEED_ON_VEL_THRESHOLD)
		{
			superspeed = true;
		}
		if (smoothed.y < SUPERSPEED_OFF_VEL_THRESHOLD)
		{
			superspeed = false;
		}
		
		// Example: smoothed.x = 50 gives 0.5 - 0.1 = 0.4 added to the rudder this frame. Values
		// within ±10 (±0.1 after scaling) add nothing.
		float tmp = smoothed.x / RUDDER_VEL_SCALE;
		if (tmp < 0) {
			tmp = Mathf.Clamp(tmp + RUDDER_VEL_DEADBAND, -1.0f, 0.0f);
		}
		else {
			tmp = Mathf.Clamp(tmp - RUDDER_VEL_DEADBAND, 0.0f, 1.0f);
		}
		// The sum is clamped to ±1.
		rudder = Mathf.Clamp(rudder + tmp, -1.0f, 1.0f);
	}
	
	/// <summary>
	/// Relative mode touch input handling.
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void RelativeMode( Touch touch )
	{
		// Measured from where the finger first went down, not from the previous frame.
		Vector2 delta = touch.position - downPosition;

		// Rotate by a quarter turn
		float angle = 1.5707961f;

		float x = delta.x * Mathf.Cos (angle) - delta.y * Mathf.Sin (angle);
		float y = delta.y * Mathf.Cos (angle) + delta.x * Mathf.Sin (angle);

		// Superspeed turns on above 60 and off below -30, and keeps its state in between.
		if (y > SUPERSPEED_ON_THRESHOLD)
		{
			superspeed = true;
		}
		if (y < SUPERSPEED_OFF_THRESHOLD)
		{
			superspeed = false;
		}

		// Deadband of 20 px, then 40 px more reaches full rudder. Example: rotated x = 30 gives
		// (30-20)/40 = 0.25, and 60 gives 1.
		if (x < 0) {
			rudder = Mathf.Clamp( (x + RUDDER_DEADBAND) / RUDDER_SCALE, -1.0f, 0.0f);
		}
		else {
			rudder = Mathf.Clamp( (x - RUDDER_DEADBAND) / RUDDER_SCALE, 0.0f, 1.0f);
		}
	}

	/// <summary>
	/// Mario mode alpha.
	/// First steering method.
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void MarioAMode( Touch touch )
	{
		// With no local unit there is nothing to steer toward, so steering outputs are zeroed.
		GameObject unit = UnitScript.localPlayerUnit;
		if (unit == null) {
			rudder = 0f;
			superspeed = false;
			return;
		}

		if (headingMarker == null) {
			headingMarker = GameObject.Find("heading");
		}

		Vector2 deltaPosition = touch.position - downPosition;

		if (deltaPosition.magnitude > MINIMUM_MARIO_MOVEMENT) {
			// Converts the drag direction into a heading measured clockwise from up. Dragging up
			// gives 0, and dragging right gives 90.
			float angle = STEER_ANGLE - Mathf.Atan2(deltaPosition.y, deltaPosition.x) * Mathf.Rad2Deg;
			// Signed shortest turn in the range -180..180. The rudder saturates at 10° off and the
			// marker alpha at about 33°.
			float diff = Mathf.DeltaAngle(unit.GetComponent<UnitScript>().currentRotation, angle);
			rudder = Mathf.Clamp(diff * RUDDER_PROPORTION, -1f, 1f);
			float alpha = Mathf.Abs(Mathf.Clamp(diff * ALPHA_PROPORTION, -1f, 1f));

			if (headingMarker != null) {
				headingMarker.transform.position = unit.transform.position;
				headingMarker.transform.rotation = Quaternion.AngleAxis(angle, -Vector3.forward);
				headingMarker.GetComponent<Renderer>().enabled = true;
				SpriteRenderer spriteRenderer = headingMarker.GetComponent<SpriteRenderer>();
				Color color = spriteRenderer.color;
				color.a = alpha;
				spriteRenderer.color = color;
			}
		}

		// Mario mode only turns superspeed on. It stays on until the steering finger lifts or the
		// unit is gone.
		if (deltaPosition.magnitude > SUPERSPEED_ON_THRESHOLD) {
			superspeed = true;
		}
	}

	/// <summary>
	/// Mario mode.
	/// Second steering method.
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void MarioBMode( Touch touch )
	{
		MarioAMode( touch );
	}

	/// <summary>
	/// Handles all other touch.
	/// Including firing + Powerup!
	/// </summary>
	/// <param name="touch">Touch.</param>
	private void OtherTouch( Touch touch )
	{
		// Lifting a finger produces no fire or power-up, so both flags stay at the false set in
		// Update.
		if (touch.phase == TouchPhase.Canceled || touch.phase == TouchPhase.Ended) {
			return;
		}

		// check for power up button conditions
		if (touch.position.x >= buttonX && touch.position.x < buttonX + buttonSize && touch.position.y >= buttonY && touch.position.y < buttonY + buttonSize) {
			powerup = true;
		} else {
			// any other new or resting touch fires
			if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Stationary) {
				firing = true;
			}
		}
	}

	/// <summary>
	/// Provides the current rudder value.
	/// </summary>
	/// <returns>Floating point from -1 to 1.</returns>
	public float GetRudder()
	{
		return rudder;
	}
	
	/// <summary>
	/// Gets the super speed value.
	/// </summary>
	/// <returns>True if superspeed activated, else false.</returns>
	public bool GetSuperspeed()
	{
		return superspeed;
	}

	/// <summary>
	/// Gets the powerup button onscreen value.
	/// </summary>
	/// <returns>True if powerup button activated, else false.</returns>
	public bool GetPowerup()
	{
		return powerup;
	}

	/// <summary>
	/// Gets the firing value.
	/// </summary>
	/// <returns>True if touch sets firing value to true, else false.</returns>
	public bool GetFire()
	{
		return firing;
	}
}
