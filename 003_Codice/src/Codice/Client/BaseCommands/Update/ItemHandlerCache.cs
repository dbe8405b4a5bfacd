/*
 * Caches one IItemHandler per server name, fetching it from CmConnection the first time a server
 * is requested. Keys ignore case, so "ServerA" and "servera" share one handler. Because the timer
 * runs in finally, it measures cache hits as well as fetches.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Update
{
    public class ItemHandlerCache
    {
        public IItemHandler Get(string server)
        {
            int startTime = StatTimer.GetTime();
            try
            {
                IItemHandler itemHandler;
                if (mItemHandlers.TryGetValue(server, out itemHandler))
                    return itemHandler;

                itemHandler = CmConnection.Get().GetItemHandler(server);
                mItemHandlers.Add(server, itemHandler);
                return itemHandler;
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerGetItemHandler, startTime);
            }
        }

        readonly Dictionary<string, IItemHandler> mItemHandlers =
            new Dictionary<string, IItemHandler>(System.StringComparer.OrdinalIgnoreCase);
    }
}
