/// <summary>
/// Four requesters numbered 0 to 3; the default zero value is ClientState.
/// </summary>
internal enum MapsStateRequester
{
    ClientState,
    LoadingScreen,
    LeftMenu,
    Chill
}
