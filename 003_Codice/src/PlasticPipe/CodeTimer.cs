/*
 * Tracks named intervals in milliseconds: Start stores the current tick, Stop replaces it with the
 * elapsed ticks (start 1000, stop 1250 gives 250), and Dictionary.Add throws for a duplicate name.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe
{
    class CodeTimer
    {
        internal void Start(string name)
        {
            mTimers.Add(name, System.Environment.TickCount);
        }

        internal int Stop(string name)
        {
            mTimers[name] = System.Environment.TickCount - mTimers[name];
            return mTimers[name];
        }

        internal int Get(string name)
        {
            return mTimers[name];
        }

        Dictionary<string, int> mTimers = new Dictionary<string, int>();
    }
}
