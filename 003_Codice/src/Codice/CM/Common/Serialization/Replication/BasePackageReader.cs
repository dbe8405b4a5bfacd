/*
 * Opens a replication package file and reads its header in a fixed order: version string,
 * replication source info, metadata size, then a table of section offsets. Later calls either use
 * that table to seek to a section or read from wherever the stream stands. GetRevisions, for
 * instance, reads a count and then that many revisions, each directory followed by its child
 * entries. Child entries go through the overridable ReadChildItem, so only subclasses that return
 * items collect children. Close releases the file, and DisposePackage also deletes it.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;

    using Codice.CM.Common.Replication;

    public class BasePackageReader
    {
        public delegate object DeserializeObject(PlasticBinaryReader reader);

        public BasePackageReader(string fileName)
        {
            // Any failure other than a CmException, including I/O and format errors, is rethrown
            // as REPLICATION_DATA_CORRUPTED with the original message. CmExceptions, such as an
            // unsupported version, pass through unchanged.
            try
            {
                mFileName = fileName;
                mFile = new FileStream(fileName, FileMode.Open);
                mReader = new PlasticBinaryReader(mFile);

                string packageVersion = mReader.ReadString();

                PackageConst.AssertValidVersion(packageVersion);

                mPackageVersion = PackageConst.GetVersionNumber(packageVersion);

                mRepSource = ReplicationSourceInfoSerializer
                    .DeserializeReplicationInfo(mReader);

                mPackageMetadataSize = ReadCount();

                // The index follows the metadata size directly, and each entry is a bare Int64
                // taken in the order ReadIndex lists, with no tag to identify it.
                ReadIndex();
            }
            catch (CmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CmException( "REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        public uint GetPackageMetadataSize()
        {
            return mPackageMetadataSize;
        }

        /// <summary>
        /// Setting mFile to null makes a second call return early, so Close can be called more than
        /// once.
        /// </summary>
        public void Close()
        {
            if (mFile == null)
                return;

            mReader.Close();

            if (mFile != null)
            {
                mFile.Close();
                mFile = null;
            }
        }

        /// <summary>
        /// Deletion failures, and any exception from Close, are only logged as a warning and never
        /// propagate.
        /// </summary>
        public void DisposePackage()
        {
            try
            {
                Close();

                if (File.Exists(mFileName))
                    File.Delete(mFileName);
            }
            catch
            {
                logSer.WarnFormat("The replication package {0} could not be deleted.", mFileName);
            }
        }

        public ReplicationOperationInfo GetSource()
        {
            return mRepSource;
        }

        /// <summary>
        /// Reads from the current stream position, so the stream must already sit on a revision
        /// count. Child items collected along the way are dropped.
        /// </summary>
        public IList GetRevisions()
        {
            IList children;
            return ReadRevInfosAndChildren(out children);
        }

        protected IList ReadRevInfosAndChildren(out IList children)
        {
            children = new List<ChildItem>();

            try
            {
                uint revsCount = ReadCount();

                List<RevisionInfo> result = new List<RevisionInfo>();

                for (uint i = 0; i < revsCount; i++)
                    result.Add(ReadRevInfoAndChildren(children));

                return result;
            }
            catch (Exception ex)
            {
                throw new CmException( "REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        protected RevisionInfo ReadRevInfoAndChildren(IList children)
        {
            // Package version 0 stores hash info without options and later versions use the binary
            // form; for example, PackageVersion 1 selects UseBinary.
            RevisionInfo result = mSerMgr.DeserializeRevisionInfo(
                false, // includeGuid
                mPackageVersion < 1 ?
                    SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                mReader);
            // Every revision takes the repository id of the package source rather than one read
            // per revision.
            result.RepId = mRepSource.RepId;
            // Only directory revisions are followed by a child count and child entries, so
            // returning early for other types keeps the stream aligned with the next revision.
            if (result.Type != EnumRevisionType.enDirectory)
                return result;

            uint childrenCount = ReadCount();

            for (uint i = 0; i < childrenCount; i++)
            {
                ChildItem child = ReadChildItem(mReader);
                if (child == null)
                {
                    // Has xlink child
                    continue;
                }

                child.DirectoryRevisionId = result.Id;
                children.Add(child);
            }

            return result;
        }

        /// <summary>
        /// Must consume exactly one child entry from the stream even when it returns nothing. The
        /// base version skips the entry and returns null, so the caller adds no child.
        /// </summary>
        protected virtual ChildItem ReadChildItem(PlasticBinaryReader reader)
        {
            mChildSer.ReadChild(reader);

            return null;
        }

        public uint ReadCount(ObjectIndex index)
        {
            try
            {
                // A stored offset of 0 marks an absent section, which reads as a count of 0
                // without moving the stream.
                if (!SetStreamPosition(index))
                    return 0;

                return ReadCount();
            }
            catch ( Exception ex )
            {
                throw new CmException( "REPLICATION_DATA_CORRUPTED", (ex.Message + ". ReadCount error: " + index.ToString() ));
            }
        }

        /// <summary>
        /// The order of these reads defines the layout of the header index; reordering or removing
        /// an entry shifts every later offset.
        /// </summary>
        private void ReadIndex()
        {
            ReadIndexEntry(ObjectIndex.TreeNodes);
            ReadIndexEntry(ObjectIndex.Branches);
            ReadIndexEntry(ObjectIndex.Items);
            ReadIndexEntry(ObjectIndex.Labels);
            ReadIndexEntry(ObjectIndex.Links);
            ReadIndexEntry(ObjectIndex.LinkReals);
            ReadIndexEntry(ObjectIndex.RevisionMerges);
            ReadIndexEntry(ObjectIndex.Changesets);
            ReadIndexEntry(ObjectIndex.MoveReals);
            ReadIndexEntry(ObjectIndex.Attributes);
            ReadIndexEntry(ObjectIndex.AttributeReals);
            ReadIndexEntry(ObjectIndex.ReviewComments);
            ReadIndexEntry(ObjectIndex.Reviews);
            ReadIndexEntry(ObjectIndex.ACLs);
            ReadIndexEntry(ObjectIndex.SEIDs);
            ReadIndexEntry(ObjectIndex.ReplicatedObjects);
        }

        private void ReadIndexEntry(ObjectIndex entry)
        {
            mIndex.Add(entry, mReader.ReadInt64());
        }

        protected uint ReadCount()
        {
            return mReader.ReadUInt32();
        }

        protected bool SetStreamPosition(ObjectIndex index)
        {
            long streamPosition = (long)mIndex[index];

            if (streamPosition == 0)
                return false;

            mFile.Position = streamPosition;

            return true;
        }

        /// <summary>
        /// Get the package version. Set when reading the package header. Expected values: 0, 1.
        /// </summary>
        public int PackageVersion { get { return mPackageVersion; } }

        protected static readonly Codice.LogWrapper.ILog logSer =
            Codice.LogWrapper.LogManager.GetLogger("Serialization");

        string mFileName;

        FileStream mFile;
        protected PlasticBinaryReader mReader;

        Hashtable mIndex = new Hashtable();

        protected ReplicationOperationInfo mRepSource;

        uint mPackageMetadataSize;

        SerializedObjectManager mSerMgr = new SerializedObjectManager(null, false, false);
        BaseChildItemSerializer mChildSer = new BaseChildItemSerializer();

        /// <summary>
        /// Numeric package version parsed from the header string, 0 for the legacy string.
        /// </summary>
        int mPackageVersion;
    }
}
