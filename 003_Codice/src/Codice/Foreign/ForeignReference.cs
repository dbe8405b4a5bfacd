/*
 * Names a reference in a foreign repository together with the revision it points at. A tag variant
 * also keeps an object id, and a container groups tag and head references.
 */
namespace Codice.Foreign
{
    public class ForeignReference
    {
        public string Name { get { return mName; } }
        public string Revision { get { return mRevision; } }

        public ForeignReference(string name, string rev)
        {
            mName = name;
            mRevision = rev;
        }

        string mName;
        string mRevision;
    }

    public class TagObjectReference : ForeignReference
    {
        public string ObjectId { get { return mObjectId; } }

        public TagObjectReference(string name, string objectId, string rev)
            : base(name, rev)
        {
            mObjectId = objectId;
        }

        string mObjectId;
    }

    /// <summary>
    /// Both lists are public fields that stay null until the caller assigns them.
    /// </summary>
    public class ForeignReferences
    {
        public System.Collections.Generic.IList<ForeignReference> Tags;
        public System.Collections.Generic.IList<ForeignReference> Heads;
    }
}
