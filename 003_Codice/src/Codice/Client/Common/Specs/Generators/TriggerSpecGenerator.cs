/*
 * Parses trigger text of the form "trg:type#position@server:addr" into a TriggerSpec. The server
 * comes from an "@server:" suffix or from the default, and is passed through
 * ResolveServer.FromUserInput. The part before '@' is split on '#' into a type, which
 * TriggerTypeParser reads, and an integer position.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class TriggerSpecGenerator
    {
        internal static TriggerSpec Gen(
            string spec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!spec.StartsWith(TRIGGER_PREFIX))
                return null;

            TriggerSpec triggerSpec = new TriggerSpec();

            string sSpecServer = ExtractServerFromSpec(spec, defaultServer);

            triggerSpec.Server = ResolveServer.FromUserInput(
                sSpecServer, unityOrgResolver);

            string sFirstPart = spec.Substring(
                TRIGGER_PREFIX.Length,
                spec.Length - TRIGGER_PREFIX.Length);

            // Only the text before the first '@' is split, so the server suffix never reaches the
            // type or the position.
            int idx = sFirstPart.IndexOf(TRIGGER_REPSPEC_SEPARATOR);

            if (idx != -1)
                sFirstPart = sFirstPart.Substring(0, idx);

            // The try turns any exception into null. That covers a missing position after '#',
            // which indexes past the array, and a non-numeric position rejected by int.Parse.
            try
            {
                string[] sparts = sFirstPart.Split(TRIGGER_SEPARATOR);

                triggerSpec.trgInfo = new TriggerInfo();
                if (!TriggerTypeParser.Parse(sparts[0],
                    out triggerSpec.trgInfo.Type,
                    out triggerSpec.trgInfo.EventType))
                {
                    return null;
                }

                triggerSpec.trgInfo.Position = int.Parse(sparts[1]);
            }
            catch
            {
                return null;
            }

            return triggerSpec;
        }

        //Example trg:7#changeset@server:tcp:localhost:8084 -> "tcp:localhost:8084"
        private static string ExtractServerFromSpec(
            string spec, string defaultServer)
        {
            // If the text after the first '@' is not "server:" followed by at least one character,
            // defaultServer is returned.
            int iRepSpecSepIdx = spec.IndexOf(TRIGGER_REPSPEC_SEPARATOR);

            if (iRepSpecSepIdx < 0)
                return defaultServer;

            string sSpecPart = spec.Substring(iRepSpecSepIdx + 1);

            if (!sSpecPart.StartsWith(SERVER_PREFFIX))
                return defaultServer;

            if (!(sSpecPart.Length > SERVER_PREFFIX.Length))
                return defaultServer;

            return sSpecPart.Substring(SERVER_PREFFIX.Length);
        }

        internal const string TRIGGER_PREFIX = "trg:";
        internal const string SERVER_PREFFIX = "server:";
        internal const char TRIGGER_REPSPEC_SEPARATOR = '@';
        internal const char TRIGGER_SEPARATOR = '#';
    }
}
