/*
 * Creates named background threads for both thread-start delegate kinds. The overloads without a
 * name use one default name.
 */
using System.Threading;

namespace Codice.Client.Commands
{
    public class PlasticThreadFactory
    {
        const string DEFAULT_THREAD_NAME = "Plastic SCM worker thread";

        /// <summary>
        /// The thread is returned unstarted, so callers must call Start themselves.
        /// </summary>
        public static Thread CreateNewThread(ParameterizedThreadStart threadStart, string name)
        {
            Thread newThread = new Thread(threadStart);
            SetupThread(newThread, name);

            return newThread;
        }

        public static Thread CreateNewThread(ThreadStart threadStart, string name)
        {
            Thread newThread = new Thread(threadStart);
            SetupThread(newThread, name);

            return newThread;
        }

        public static Thread CreateNewThread(ParameterizedThreadStart threadStart)
        {
            return CreateNewThread(threadStart, DEFAULT_THREAD_NAME);
        }

        public static Thread CreateNewThread(ThreadStart threadStart)
        {
            return CreateNewThread(threadStart, DEFAULT_THREAD_NAME);
        }

        /// <summary>
        /// Background threads do not keep the process alive once all foreground threads have
        /// finished.
        /// </summary>
        static void SetupThread(Thread thread, string name)
        {
            thread.Name = name;
            thread.IsBackground = true;
        }
    }
}
