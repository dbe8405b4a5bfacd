using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace AppUiFramework.Theme
{
    /// <summary>
    /// Named timings of a startup: a root span, kept by name so later steps can find it, and the
    /// steps and child spans measured inside it. ToString lists each with its milliseconds.
    /// </summary>
    public static class TraceTimer
    {
        public static Span Create(string name)
        {
            Span result = new Span(name, 0);

            lock (mTimers)
                mTimers[name] = result;

            return result;
        }

        /// <summary>
        /// The span that Create made with this name; a new one when there is none.
        /// </summary>
        public static Span GetTimer(string name)
        {
            lock (mTimers)
            {
                Span result;
                if (mTimers.TryGetValue(name, out result))
                    return result;
            }

            return Create(name);
        }

        public class Span : IDisposable
        {
            internal Span(string name, int depth)
            {
                mName = name;
                mDepth = depth;
                mIniTime = DateTime.Now;
                mStopwatch = Stopwatch.StartNew();
            }

            public DateTime IniTime
            {
                get { return mIniTime; }
            }

            /// <summary>
            /// Runs the step and records how long it took.
            /// </summary>
            public void Add(string name, Action action)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    action();
                }
                finally
                {
                    AddEntry(name, stopwatch.ElapsedMilliseconds);
                }
            }

            /// <summary>
            /// Records a step that started at iniTime and ends now.
            /// </summary>
            public void AddMeasured(string name, DateTime iniTime)
            {
                AddEntry(name, (long)(DateTime.Now - iniTime).TotalMilliseconds);
            }

            /// <summary>
            /// A child span, measured until it is disposed.
            /// </summary>
            public Span Create(string name)
            {
                Span result = new Span(name, mDepth + 1);

                lock (mEntries)
                    mEntries.Add(result);

                return result;
            }

            public void Dispose()
            {
                mStopwatch.Stop();
            }

            public override string ToString()
            {
                StringBuilder result = new StringBuilder();
                AppendTo(result);
                return result.ToString();
            }

            void AddEntry(string name, long milliseconds)
            {
                lock (mEntries)
                    mEntries.Add(string.Format("{0}: {1} ms", name, milliseconds));
            }

            void AppendTo(StringBuilder builder)
            {
                builder.Append(' ', mDepth * 2).AppendFormat(
                    "{0}: {1} ms", mName, mStopwatch.ElapsedMilliseconds).AppendLine();

                lock (mEntries)
                {
                    foreach (object entry in mEntries)
                    {
                        Span span = entry as Span;
                        if (span != null)
                        {
                            span.AppendTo(builder);
                            continue;
                        }

                        builder.Append(' ', (mDepth + 1) * 2).Append(entry).AppendLine();
                    }
                }
            }

            readonly string mName;
            readonly int mDepth;
            readonly DateTime mIniTime;
            readonly Stopwatch mStopwatch;
            readonly List<object> mEntries = new List<object>();
        }

        static readonly Dictionary<string, Span> mTimers = new Dictionary<string, Span>();
    }
}
