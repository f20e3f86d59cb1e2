// Stand-in for Lidgren.Network.NetTime: the network clock (not Lidgren's code).
using System.Diagnostics;

namespace Lidgren.Network
{
    public static class NetTime
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>Seconds since the network clock was first read in this process.</summary>
        public static double Now { get { return s_clock.Elapsed.TotalSeconds; } }
    }
}
