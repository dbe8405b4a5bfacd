/*
 * Chooses the workspace tree format version to write for new, existing and virtual workspaces from
 * client configuration. Configured values are clamped to the range 8 to 11.
 */
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspaceTreeVersion
    {
        public static byte GetTargetVersionForNewWorkspace()
        {
            byte wktVersion = (byte)ClientConfig.Get().GetWorkspaceTreeVersionForNewWorkspaces();

            // Clamps to 8 through 11: a configured 12 gives 11, 5 gives 8, and 10 stays 10.
            byte result = wktVersion >= BIN_FORMAT_VERSION_V8
                ? (wktVersion > BIN_FORMAT_VERSION_V11 ? BIN_FORMAT_VERSION_V11 : wktVersion)
                : BIN_FORMAT_VERSION_V8;

            return result;
        }

        public static byte GetTargetVersionForExistingWorkspace(byte wkTreeVersion)
        {
            // The new-format setting forces version 9 before any clamping, even when the file is
            // already at 10 or 11.
            if (ClientConfig.Get().IsNewWorkspaceTreeFormatEnabled())
                return BIN_FORMAT_VERSION_V9;

            byte wktVersion = (byte)ClientConfig.Get().GetWorkspaceTreeVersionForExistingWorkspaces();

            byte result = wktVersion >= BIN_FORMAT_VERSION_V8
                ? (wktVersion > BIN_FORMAT_VERSION_V11 ? BIN_FORMAT_VERSION_V11 : wktVersion)
                : BIN_FORMAT_VERSION_V8;

            // Outside the forced case, an existing workspace never goes below its current version:
            // configured 9 with a file at 11 gives 11.
            result = result < wkTreeVersion ? wkTreeVersion : result;
            return result;
        }

        public static byte GetTargetVersionForExistingVirtualWorkspace()
        {
            return ClientConfig.Get().IsNewWorkspaceTreeFormatEnabled() ?
                BIN_FORMAT_VERSION_V9 : BIN_FORMAT_VERSION_V8;
        }

        const byte BIN_FORMAT_VERSION_V8 = 8;
        const byte BIN_FORMAT_VERSION_V9 = 9;
        const byte BIN_FORMAT_VERSION_V11 = 11;
    }
}
