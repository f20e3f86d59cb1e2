/*
 * Defines immutable pair and triple classes whose equality and hash codes come from their items,
 * plus a static factory that builds pairs with inferred type arguments. A pair can be taken apart
 * with Deconstruct or by passing both items to a callback.
 */
using System;
using Smooth.Algebraics;

public sealed class Tup<T1,T2>
{
  private readonly T1 item1;
  private readonly T2 item2;

  public Tup(T1 item1,T2 item2)
  {
    this.item1 = item1;
    this.item2 = item2;
  }

  public T1 Item1 { get { return item1; } }
  public T2 Item2 { get { return item2; } }

  public override string ToString()
  {
    return string.Format("Tup({0}, {1})", Item1, Item2);
  }

  public override int GetHashCode()
  {
    int hash = 17;
    // Items are mixed in with the constants 17 and 23: item hashes 1 and 2 give (17*23+1)*23+2 =
    // 9018. Items must be non-null because both this method and Equals call methods on them.
    hash = hash * 23 + item1.GetHashCode();
    hash = hash * 23 + item2.GetHashCode();
    return hash;
  }

  public override bool Equals(object o)
  {
    // An exact type match is required, so a Tup<object,object> never equals a Tup<string,string>
    // that holds the same items.
    if (o == null || o.GetType()!=typeof(Tup<T1,T2>))
      return false;
    Tup<T1,T2> t = (Tup<T1,T2>)o;
    return item1.Equals(t.item1) && item2.Equals(t.item2);
  }
  
  public void Unpack( Action<T1,T2> unpackerDelegate)
  {
    unpackerDelegate( Item1, Item2);
  }

  /// <summary>
  /// Lets callers write var (a, b) = tup.
  /// </summary>
  public void Deconstruct(out T1 item1, out T2 item2)
  {
    item1 = this.item1;
    item2 = this.item2;
  }
}

/// <summary>
/// Factory that infers the item types: Tup.Create(a, b).
/// </summary>
public static class Tup
{
  public static Tup<T1,T2> Create<T1,T2>(T1 item1, T2 item2)
  {
    return new Tup<T1,T2>(item1, item2);
  }
}

/// <summary>
/// Immutable triple with value equality, like Tup&lt;T1,T2&gt;.
/// </summary>
public sealed class Tup<T1,T2,T3>
{
  private readonly T1 item1;
  private readonly T2 item2;
  private readonly T3 item3;

  public Tup(T1 item1,T2 item2,T3 item3)
  {
    this.item1 = item1;
    this.item2 = item2;
    this.item3 = item3;
  }

  public T1 Item1 { get { return item1; } }
  public T2 Item2 { get { return item2; } }
  public T3 Item3 { get { return item3; } }

  public override string ToString()
  {
    return string.Format("Tup({0}, {1}, {2})", Item1, Item2, Item3);
  }

  public override int GetHashCode()
  {
    int hash = 17;
    hash = hash * 23 + item1.GetHashCode();
    hash = hash * 23 + item2.GetHashCode();
    hash = hash * 23 + item3.GetHashCode();
    return hash;
  }

  public override bool Equals(object o)
  {
    if (o == null || o.GetType()!=typeof(Tup<T1,T2,T3>))
      return false;
    Tup<T1,T2,T3> t = (Tup<T1,T2,T3>)o;
    return item1.Equals(t.item1) && item2.Equals(t.item2) && item3.Equals(t.item3);
  }
}
