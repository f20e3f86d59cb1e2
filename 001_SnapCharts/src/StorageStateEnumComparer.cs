/*
 * Treats StorageStateEnum values as equal when they match and hashes each as its underlying
 * integer.
 */
using System.Collections.Generic;

public class StorageStateEnumComparer : IEqualityComparer<StorageStateEnum>
{
    public bool Equals(StorageStateEnum a, StorageStateEnum b)
    {
        return a == b;
    }

    public int GetHashCode(StorageStateEnum obj)
    {
        return (int)obj;
    }
}
