/*
 * Keeps a process-wide, lock-guarded list of the exceptions that were logged or shown, and routes
 * errors to the log and to the user. HandleException is the main entry point. It logs the full
 * exception through LogException, then shows the inner exception, if there is one, through
 * DisplayException. DisplayException turns it into user text via GetExceptionMessage and appends
 * the stack trace when configured. Both the logging path and the display path register the
 * exception, so callers can later ask HasExceptions or drain the list with
 * GetThrownExceptionsAndClear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;

using Codice.CM.Common;
using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.Client.Common.EventTracking;

namespace Codice.Client.Common.Threading
{
    public static class ExceptionsHandler
    {
        /// <summary>
        /// Copies the list and empties it inside one lock, so an exception registered concurrently
        /// lands either in this snapshot or in the next one, never between the copy and the clear.
        /// </summary>
        public static Exception[] GetThrownExceptionsAndClear()
        {
            lock (mSyncLock)
            {
                Exception[] result = mExceptionsThrown.ToArray();

                mExceptionsThrown.Clear();
                return result;
            }
        }

        public static bool HasExceptions()
        {
            lock (mSyncLock)
            {
                return mExceptionsThrown.Count > 0;
            }
        }

        /// <summary>
        /// Logs whether the runtime is going down and sends a tracking event first, then falls into
        /// the normal log-and-display path.
        /// </summary>
        public static void TrackAndHandleUnhandledException(
            Exception ex,
            bool isTerminating,
            TrackEvent.Func<EventCloudOrganizationInfo> getCloudOrganization)
        {
            mLog.ErrorFormat("The runtime is terminating [{0}]", isTerminating);

            TrackExceptionEvent.ForException(
                getCloudOrganization, "UnhandledException", ex, isTerminating);

            HandleException(ex);
        }

        public static void HandleException(Exception ex)
        {
            string invoker = AppDomain.CurrentDomain.FriendlyName;

            HandleException(invoker, ex);
        }

        /// <summary>
        /// The outer exception is logged with its stack, but the user sees the inner one when
        /// present; both objects end up registered, since logging registers ex and display
        /// registers the inner one.
        /// </summary>
        public static void HandleException(string invoker, Exception ex)
        {
            LogException(invoker, ex);

            DisplayException(ex.InnerException != null ?
                ex.InnerException : ex);
        }

        public static void DisplayException(Exception ex)
        {
            DisplayException(GuiMessage.Get(), ex);
        }

        public static void LogException(Exception ex)
        {
            string invoker = AppDomain.CurrentDomain.FriendlyName;

            LogException(invoker, ex);
        }

        public static void LogException(
            string invoker, Exception ex)
        {
            RegisterAsExceptionThrown(ex);

            mLog.ErrorFormat("[{0}] Unexpected error: {1}", invoker, ex.Message);

            mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);

            if (ex.InnerException == null)
                return;

            mLog.DebugFormat("Inner exception. Error message: {0}",
                ex.InnerException.Message);

            mLog.DebugFormat("Inner exception. Stack trace: {0}",
                ex.InnerException.StackTrace);
        }

        public static bool IsUpgradeServerForNewCodeReviewError(Exception e)
        {
            CmException ex = e as CmException;

            return ex != null && ex.KeyMessage == UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR;
        }

        /// <summary>
        /// Registration happens before showing, so the exception is recorded even when ShowError
        /// throws and that failure is swallowed.
        /// </summary>
        public static void DisplayException(GuiMessage.IGuiMessage guiMessage, Exception ex)
        {
            RegisterAsExceptionThrown(ex);

            try
            {
                guiMessage.ShowError(GetCorrectExceptionMessage(ex));
            }
            catch { //no worries, already logged
            }
        }

        public static string GetCorrectExceptionMessage(Exception ex)
        {
            string errorMessage = GetExceptionMessage(ex);

            if (DumpStackTrace())
                errorMessage += Environment.NewLine + ex.StackTrace;

            return errorMessage;
        }

        /// <summary>
        /// A configuration not yet set up, or any failure while reading it, yields false, so
        /// building a message never throws from here.
        /// </summary>
        public static bool DumpStackTrace()
        {
            try
            {
                if (!ClientConfig.IsConfigured())
                    return false;

                if (ClientConfig.Get().DumpStackTrace())
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Contains is checked under the same lock as Add, so the same object registered by both
        /// logging and display is stored once.
        /// </summary>
        static void RegisterAsExceptionThrown(Exception ex)
        {
            lock (mSyncLock)
            {
                if (mExceptionsThrown.Contains(ex))
                    return;

                mExceptionsThrown.Add(ex);
            }
        }

        /// <summary>
        /// A CmException keyed UNEXPECTED_ERROR uses the server rule; otherwise the inner
        /// exception's message wins over the outer one. Example: an exception wrapping a
        /// NullReferenceException shows the localized generic unexpected-error text.
        /// </summary>
        static string GetExceptionMessage(Exception exception)
        {
            if (IsServerException(exception))
                return GetServerExceptionMessage(exception);

            if (exception.InnerException != null)
                return DoGetExceptionMessage(exception.InnerException);

            return DoGetExceptionMessage(exception);
        }

        /// <summary>
        /// Only a NullReferenceException inside a server error is replaced by the localized
        /// unexpected-error-on-server text; any other inner exception, or none, keeps the outer
        /// message.
        /// </summary>
        static string GetServerExceptionMessage(Exception exception)
        {
            if (exception.InnerException == null)
                return exception.Message;

            if (!(exception.InnerException is NullReferenceException))
                return exception.Message;

            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.UnexpectedErrorOnServer);
        }

        static bool IsServerException(Exception exception)
        {
            if (!(exception is CmException))
                return false;

            return ((CmException)exception).KeyMessage == "UNEXPECTED_ERROR";
        }

        static string DoGetExceptionMessage(Exception exception)
        {
            if (exception is NullReferenceException)
                return ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.UnexpectedError);

            return Localization.GetCorrectExceptionMessage(exception.Message);
        }


        static readonly ILog mLog = LogManager.GetLogger("ExceptionHandler");
        static readonly object mSyncLock = new object();
        static readonly List<Exception> mExceptionsThrown = new List<Exception>();

        const string UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR = "UPGRADE_SERVER_FOR_NEW_CODE_REVIEW_ERROR";
    }
}
