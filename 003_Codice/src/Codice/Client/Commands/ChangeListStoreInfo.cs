/*
 * Pairs a change list with its changes grouped per mount point; IsNew starts true.
 */
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    public class ChangeListStoreInfo
    {
        public ChangeListInfo ChangeListInfo;
        public List<MountPointRack> PerMountPointChanges;
        public bool IsNew = true;
    }
}
