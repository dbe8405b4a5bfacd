/*
 * Switches a server into or out of an admin read-only mode and reads that mode's status by sending
 * a fixed admin command string through the server's info handler. The three methods share one
 * error rule. A not-supported-method error becomes ADMIN_READONLY_NOT_SUPPORTED, naming the server
 * in display form, and any other exception is rethrown as it is, with its original stack trace.
 */
using System;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Admin
{
    public static class AdminReadonlyCmdImpl
    {
        public static void Enter(string server)
        {
            try
            {
                CmConnection.Get().GetInfoHandler(server).ExecuteAdminCommand(
                    ADMIN_READONLY_ENTER);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw new CmClientException("ADMIN_READONLY_NOT_SUPPORTED",
                        ResolveServer.ToDisplayString(server));
                throw;
            }
        }

        public static void Leave(string server)
        {
            try
            {
                CmConnection.Get().GetInfoHandler(server).ExecuteAdminCommand(
                    ADMIN_READONLY_LEAVE);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw new CmClientException("ADMIN_READONLY_NOT_SUPPORTED",
                        ResolveServer.ToDisplayString(server));
                throw;
            }
        }

        public static string GetStatus(string server)
        {
            try
            {
                // Returns the text the server answers to the status command without interpreting
                // it.
                return CmConnection.Get().GetInfoHandler(server).ExecuteAdminCommand(
                    ADMIN_READONLY_GET_STATUS);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw new CmClientException("ADMIN_READONLY_NOT_SUPPORTED",
                        ResolveServer.ToDisplayString(server));
                throw;
            }
        }

        /// <summary>
        /// Each string is passed as is as the ExecuteAdminCommand argument.
        /// </summary>
        const string ADMIN_READONLY_ENTER = "readonly enter";
        const string ADMIN_READONLY_LEAVE = "readonly leave";
        const string ADMIN_READONLY_GET_STATUS = "readonly status";
    }
}
