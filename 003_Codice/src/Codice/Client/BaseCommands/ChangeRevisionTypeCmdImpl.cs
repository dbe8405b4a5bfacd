/*
 * Changes the stored revision type of a single workspace file, taking the type either as a string
 * converted by StringItemType or as the enum. The path is normalized through Platform.GetPath,
 * checked to be an existing file, then handed to the operations handler, and the requested type is
 * returned as given.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangeRevisionTypeCmdImpl : CmdImpl
    {
        public ChangeRevisionTypeCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public EnumRevisionType ChangeType(
            WorkspaceInfo wkInfo, string path, string targetType)
        {
            EnumRevisionType newType = StringItemType.GetItemTypeEnum(targetType);

            return ChangeType(wkInfo, path, newType);
        }

        public EnumRevisionType ChangeType(
            WorkspaceInfo wkInfo, string path, EnumRevisionType revType)
        {
            path = Common.Platform.GetPath(path);

            // Directories are refused before the existence check, so a directory path reports
            // ISNOT_FILE rather than ITEM_NOT_FOUND.
            if (System.IO.Directory.Exists(path))
            {
                throw new CmException("ISNOT_FILE", path);
            }

            if (!System.IO.File.Exists(path))
            {
                throw new CmException("ITEM_NOT_FOUND", path);
            }

            IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();

            opHandler.OpChangeRevisionType(wkInfo, path, revType);

            return revType;
        }
    }
}
