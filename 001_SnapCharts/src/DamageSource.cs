/// <summary>
/// Five damage sources numbered 0 to 4; the default zero value is Bullet.
/// </summary>
public enum DamageSource
{
    Bullet,
    Cloud,
    Bash,
    Skill,
    Cheat
}
