/*
 * Read-only input state for a unit: a float turn, a Vector2 lean and seven button booleans, plus a
 * key description lookup by action id.
 */
using UnityEngine;

internal interface IInputMediator
{
    float Turn { get; }
    Vector2 WorldLean { get; }
    bool Boost { get; }
    bool Fire { get; }
    bool SecondaryFire { get; }
    bool Maneuver { get; }
    bool Chill { get; }
    bool ReturnHome { get; }
    bool Teleport { get; }

    string GetKeyDescriptionForAction(int rewiredActionID);
}
