/// <summary>
/// No member is zero, so default(FriendType) matches none of them.
/// </summary>
public enum FriendType : int {
  // Pending
  Following = 1,
  // Mutual
  Mutual = 2,
  PendingSoulmate = 3,
  Soulmate = 4,
  
  // On Hold
  Muted = 10,

  // Removed
  Blocked = 100,
}
