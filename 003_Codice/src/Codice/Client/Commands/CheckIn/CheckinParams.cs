/*
 * Bundles the paths, comment, time and flags passed to a checkin.
 */
using System;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinParams
    {
        public string[] paths;
        public string comment;
        public DateTime time;
        public CheckinFlags flags;
    }
}
