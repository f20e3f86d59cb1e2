/*
 * Caches one task per key, so repeated requests share the same pending or successful task; a
 * cached faulted task is discarded and the factory runs again.
 */
using System;
using System.Collections.Generic;

public class UTaskCache<TKey, TResult>
{
    Func<TKey, UTask<TResult>> factoryFun;
    Dictionary<TKey, UTask<TResult>> cache;

    public UTaskCache(Func<TKey, UTask<TResult>> _factoryFun)
    {
        factoryFun = _factoryFun;
        cache = new Dictionary<TKey, UTask<TResult>>();
    }

    UTask<TResult> RunAndCache(TKey key)
    {
        var res = factoryFun(key);
        // Storing replaces any faulted entry for the key.
        cache[key] = res;
        return res;
    }

    public UTask<TResult> Get(TKey key)
    {
        UTask<TResult> ret = null;
        if (cache.TryGetValue(key, out ret))
        {
            if (ret.IsCompleted && ret.IsFaulted)
            {
                return RunAndCache(key);
            }
            return ret;
        }
        return RunAndCache(key);
    }
}
