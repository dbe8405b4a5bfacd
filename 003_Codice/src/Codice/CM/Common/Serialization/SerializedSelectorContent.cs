/*
 * Packages a selector's content, its changeset id and item tree, for transfer. Serialize writes an
 * Int16 marker (-1 for null, 0 otherwise), then the repository id taken from the tree root's
 * revision info, the changeset id, the tree, and finally the SEID table gathered while writing the
 * tree. Deserialize reads these in the same order. It resolves the tree's SEID and repository
 * fields only afterwards, because the table arrives last, and logs the elapsed time.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSelectorContent : SerializationBase
    {
        public SerializedSelectorContent(
            SelectorContent data,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;
            mbIncludeRevGuids = includeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public SelectorContent Data
        {
            get
            {
                return mData;
            }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt16(-1);
                return;
            }

            bw.WriteInt16(0);

            // The cache starts empty on every call, so SEID indices are local to this package.
            var seidIndexCache = new System.Collections.Generic.Dictionary<SEID, short>();
            var serializedObjectManager = new SerializedObjectManager(
                seidIndexCache, false, true);

            SerializedObjectManager.SerializeRepId(mData.Tree.RevInfo.RepId, bw);

            bw.WriteInt64(mData.ChangesetId);

            SerializedTreeNode.SerializeTreeNode(
                mData.Tree,
                mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                serializedObjectManager,
                bw);

            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A missing reader and the -1 marker both produce null content. The marker is read
            // only when a reader exists.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            int beginTime = System.Environment.TickCount;

            var seidIndex = new System.Collections.Generic.Dictionary<SEID, short>();
            var serializedObjectManager = new SerializedObjectManager(
                seidIndex, false, true);

            RepId repId = SerializedObjectManager.DeserializeRepId(br);

            mData = new SelectorContent();
            mData.ChangesetId = br.ReadInt64();

            mData.Tree = SerializedTreeNode.DeserializeTreeNode(
                mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                br,
                serializedObjectManager);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);

            // The repository id read first is not stored on the content; it is only passed here so
            // the tree's fields can be resolved.
            SerializedTreeNode.ResolveFieldDependencies(
                mData.Tree, seids, repId);

            SerializationBase.mLog.InfoFormat(
                "Time selector content package {0} ms",
                (System.Environment.TickCount - beginTime));
        }

        SelectorContent mData;
        readonly bool mbIncludeRevGuids;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;
    }
}
