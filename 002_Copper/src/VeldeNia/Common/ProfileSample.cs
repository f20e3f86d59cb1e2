using System;
using UnityEngine.Profiling;

namespace VeldeNia.Common
{
    /// <summary>
    /// A named profiler sample for a using block: begun when made, ended when disposed.
    /// </summary>
    public struct ProfileSample : IDisposable
    {
        public ProfileSample(string name)
        {
            Profiler.BeginSample(name);
        }

        public void Dispose()
        {
            Profiler.EndSample();
        }
    }
}
