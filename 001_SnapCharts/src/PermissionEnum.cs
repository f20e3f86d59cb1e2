/*
 * Byte-backed permissions numbered 0 to 9; None is zero, the default.
 */
using UnityEngine;

public enum PermissionEnum : byte {
  None,
  Admin,
  PrivateAlpha,
  Friend,
  Spectate,
  AllAccess,
  REARRANGE,
  WEAPON,
  JUMP_SCARE,
  RIGHT_SWIPE
}
