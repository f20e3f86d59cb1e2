/*
 * Rebinds mouse buttons and axes, reusing the joystick rebinding flow with no description prefix.
 */
using Rewired;

class MouseRebinder : GamepadRebinder
{
	public MouseRebinder(BindingInfo bindingInfo) : base(bindingInfo) { }

	public override ControllerType ControllerType { get { return ControllerType.Mouse; } }
	protected override string DescriptionPrefix { get { return string.Empty; } }

	/// <summary>
	/// Element ids 0 and 1 are rejected, so moving the mouse never becomes a binding.
	/// </summary>
	protected override bool FilterPollingInfo(Rewired.ControllerPollingInfo controllerPoll)
	{
		// Mice filter out the mouse axes of x,y
		if (controllerPoll.elementIdentifierId == 0 || controllerPoll.elementIdentifierId == 1)
			return false;

		return true;
	}
}
