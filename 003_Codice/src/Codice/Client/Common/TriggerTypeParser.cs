/*
 * Parses a trigger name given as two dash-separated words, one a trigger type and one an event
 * type, in either order and ignoring case. The bare word "security" is accepted as shorthand.
 * Parse tries the security form first, then the general form. Any input that cannot be read throws
 * TRIGGER_NOT_EXISTS, so Parse returns true or throws and never returns false.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class TriggerTypeParser
    {
        public static bool Parse(
            string strtype,
            out EnumTriggerType type,
            out EnumTriggerEventType subtype)
        {
            if (ParseSecurityTrigger(strtype, out type, out subtype))
                return true;

            return ParseTriggerType(strtype, out type, out subtype);
        }

        static bool ParseSecurityTrigger(
            string strtype,
            out EnumTriggerType type,
            out EnumTriggerEventType subtype)
        {
            // "security" alone becomes "after-security", whose event type is the only one a
            // security trigger accepts.
            if (strtype.ToLower().Equals("security"))
                strtype = string.Format("{0}-{1}", EnumTriggerEventType.after, EnumTriggerType.security);

            ParseTriggerType(strtype, out type, out subtype);

            // When it is not a security trigger, Parse parses the same string a second time
            // through ParseTriggerType.
            if (type != EnumTriggerType.security)
                return false;

            // A security trigger must end up with the subtype it was rewritten with above, so any
            // other event type is rejected.
            if (subtype != EnumTriggerEventType.after)
                throw new CmException("TRIGGER_NOT_EXISTS");

            return true;
        }

        static bool ParseTriggerType(
            string strtype,
            out EnumTriggerType type,
            out EnumTriggerEventType subtype)
        {
            // A name with no dash throws at once, even inside the security check. So a plain word
            // other than "security" never reaches Parse's second attempt.
            if (strtype.IndexOf("-") == -1)
                throw new CmException("TRIGGER_NOT_EXISTS");

            string[] tokens = strtype.Split('-');

            // Tries event type first: "after-security" gives type security and subtype after. If
            // that fails it tries the reverse order, so "security-after" gives the same result.
            if (ParseTrigger(tokens[1], tokens[0], out type, out subtype))
                return true;

            if (ParseTrigger(tokens[0], tokens[1], out type, out subtype))
                return true;

            throw new CmException("TRIGGER_NOT_EXISTS");
        }

        static bool ParseTrigger(
            string strtype, string strsubtype,
            out EnumTriggerType type,
            out EnumTriggerEventType subtype)
        {
            try
            {
                // Enum.Parse is case-insensitive here. Any failure leaves the default merge and
                // after values in the outputs and returns false, so the out parameters are always
                // assigned.
                type = (EnumTriggerType)
                    Enum.Parse(typeof(EnumTriggerType), strtype, true);
                subtype = (EnumTriggerEventType)
                    Enum.Parse(typeof(EnumTriggerEventType), strsubtype, true);

                return true;
            }
            catch
            {
                AssignDefaultTrigger(out type, out subtype);
                return false;
            }
        }

        static void AssignDefaultTrigger(
            out EnumTriggerType type,
            out EnumTriggerEventType subtype)
        {
            type = EnumTriggerType.merge;
            subtype = EnumTriggerEventType.after;
        }
    }
}
