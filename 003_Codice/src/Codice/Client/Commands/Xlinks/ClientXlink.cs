/*
 * An Xlink with a changeset id that stays at UNRESOLVED_CSET, which is -1, until it is set, plus
 * type checks and clone helpers.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public class ClientXlink : Xlink
    {
        public const long UNRESOLVED_CSET = -1;

        public long ChangesetId = UNRESOLVED_CSET;

        public bool IsUnresolved
        {
            get
            {
                return this.ChangesetId == UNRESOLVED_CSET;
            }
        }

        public static bool IsClientXlink(Xlink xlink)
        {
            return xlink is ClientXlink;
        }

        /// <summary>
        /// Null and non-client xlinks both give false, so only a ClientXlink whose ChangesetId is
        /// -1 counts as unresolved.
        /// </summary>
        public static bool IsUnresolvedClientXlink(Xlink xlink)
        {
            if (xlink == null)
                return false;

            if (!IsClientXlink(xlink))
                return false;

            return ((ClientXlink)xlink).IsUnresolved;
        }

        public ClientXlink CloneClientXlink()
        {
            ClientXlink dstObject = new ClientXlink();
            Copy(dstObject);
            return dstObject;
        }

        public override Xlink CloneXlink()
        {
            return CloneClientXlink();
        }

        public static ClientXlink Clone(Xlink xlink)
        {
            ClientXlink dstObject = new ClientXlink();
            // Because xlink is typed as Xlink, this call binds to Xlink's own Copy rather than the
            // ClientXlink overload. The clone's ChangesetId is therefore set only if that method
            // sets it.
            xlink.Copy(dstObject);
            return dstObject;
        }

        public void Copy(ClientXlink dstXlink)
        {
            if (this == dstXlink)
                return;

            dstXlink.ChangesetId = ChangesetId;

            base.Copy(dstXlink);
        }
    }
}
