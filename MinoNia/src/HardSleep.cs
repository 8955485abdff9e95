/*
 * Blocks the calling thread for a given number of seconds by spinning on a Stopwatch instead of
 * yielding.
 */
using System;
using System.Diagnostics;

namespace MinoNia
{
    class HardSleep
    {
        static void Sleep(double durationSeconds)
        {
            // Seconds times ticks per second, rounded to whole ticks.
            double durationTicks = Math.Round(durationSeconds * Stopwatch.Frequency);
            Stopwatch sw = Stopwatch.StartNew();

            while (sw.ElapsedTicks < durationTicks)
            {
            }
        }
    }
}
