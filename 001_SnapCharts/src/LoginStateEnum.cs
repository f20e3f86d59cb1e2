/// <summary>
/// Nine login states numbered 0 to 8; None is the default zero value.
/// </summary>
public enum LoginStateEnum
{
    None,
    WaitingForExternalLogin,
    ShowingLogin,
    WaitingForLogin,
    ShowingRegister,
    WaitingForRegister,
    ShowingReset,
    WaitingForReset,
    WaitingInQueue,
}
