/*
 * Holds two process-wide optional callbacks that server code can run before and after invoking a
 * method. The setters replace the stored delegate, and RunBefore and RunAfter invoke it only when
 * one is set, so with nothing registered both do nothing.
 */
namespace PlasticPipe.Server
{
    public static class BeforeAfterInvokeMethod
    {
        public delegate void RunMethodDelegate();

        public static void SetBeforeInvokeMethodDelegate(RunMethodDelegate before)
        {
            mBeforeInvokeMethod = before;
        }

        public static void SetAfterInvokeMethodDelegate(RunMethodDelegate after)
        {
            mAfterInvokeMethod = after;
        }

        internal static void RunBefore()
        {
            if (mBeforeInvokeMethod == null)
                return;

            mBeforeInvokeMethod();
        }

        internal static void RunAfter()
        {
            if (mAfterInvokeMethod == null)
                return;

            mAfterInvokeMethod();
        }

        /// <summary>
        /// Static, so one pair is shared by the whole process; a later set overwrites the earlier
        /// one, and setting null turns the hook off again.
        /// </summary>
        static RunMethodDelegate mBeforeInvokeMethod;
        static RunMethodDelegate mAfterInvokeMethod;
    }
}
