/*
 * Check-in item data extended with a UTC local timestamp that stays DateTime.MinValue until set.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.Client.Common.GameUI.Checkin
{
    public class GameUICheckinItemData : CheckinItemData
    {
        public DateTime LocalTimeUtc = DateTime.MinValue;
    }
}
