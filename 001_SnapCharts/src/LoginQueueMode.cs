/// <summary>
/// Three queue modes numbered 0 to 2; the default zero value is Login.
/// </summary>
public enum LoginQueueMode {
    Login,
    LoginExternalAuth,
    Registration
}
