/*
 * Checkout result carrying errors for skipped items, in a list that starts empty.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class WkCheckoutResult : WkTriggerResult
    {
        public List<ItemError> SkippedErrors = new List<ItemError>();
    }
}
