/*
 * Flags enum where None is 0 and the other three members are separate bits.
 */
using System;

[Flags]
public enum EntityFlags
{
    None = 0,
    IsHotload = 1,
    IsServer = 2,
    IsClient = 4
}
