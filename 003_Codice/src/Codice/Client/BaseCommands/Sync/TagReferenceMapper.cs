/*
 * Keeps the link between the repository's markers and the tag reference names stored in
 * SyncStorage. The constructor loads the markers from the server once and sorts each one: markers
 * with no stored mapping go to a list, and mapped ones go into two dictionaries keyed by marker
 * name and by reference. SaveTagMapping stores the escaped marker name as the reference and adds
 * it to the same dictionaries, so ExistMarker also sees tags saved later in the same run.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class TagReferenceMapper
    {
        /// <summary>
        /// The exported tag name is the marker name passed through
        /// ForeignBranchConstants.EscapeCharacters; TagStatusChecker compares foreign tag names
        /// against this form.
        /// </summary>
        internal static string GetNameToExport(string markerName)
        {
            return ForeignBranchConstants.EscapeCharacters(markerName);
        }

        internal TagReferenceMapper(
            RepositoryInfo repInfo,
            SyncStorage syncStorage)
        {
            mRepInfo = repInfo;
            mSyncStorage = syncStorage;

            InitializeMarkers();
        }

        internal void SaveTagMapping(MarkerInfo marker)
        {
            string reference = GetNameToExport(marker.Name);

            mSyncStorage.SaveTagMapping(
                marker.Id,
                reference,
                marker.Changeset);

            MapReferenceMarker(reference, marker);
        }

        internal List<MarkerInfo> GetMarkersWithoutMapping()
        {
            // Returns the list itself rather than a copy; TagStatusChecker removes entries from it
            // in place.
            return mMarkersWithoutMapping;
        }

        internal bool ExistMarker(string tagName)
        {
            return mReferenceMarkerMap.ContainsKey(tagName);
        }

        IList<MarkerInfo> InitializeMarkers()
        {
            IList<MarkerInfo> markers = PlasticOperations.GetMarkers(mRepInfo);

            for (int i = 0; i < markers.Count; i++)
            {
                TranslatedForeignReference mapping =
                    mSyncStorage.GetTagMapping(markers[i].Id);

                if (mapping == null)
                {
                    mMarkersWithoutMapping.Add(markers[i]);
                    continue;
                }

                // A stored reference that is empty or looks like a 40-character hex hash is
                // replaced: the escaped marker name is saved back to storage and mapped. Any other
                // stored reference is used as the tag name.
                if (IsEmptyOrSha(mapping.Reference))
                {
                    SaveTagMapping(markers[i]);
                    continue;
                }

                MapReferenceMarker(mapping.Reference, markers[i]);
            }

            return markers;
        }

        bool IsEmptyOrSha(string storedForeignReference)
        {
            // Example: 40 characters made of digits and a-f letters, in either case, return true;
            // "v1.0" returns false at the length check, before any character is read.
            if (storedForeignReference == string.Empty)
                return true;

            if (storedForeignReference.Length != SHA_LENGTH)
                return false;

            foreach (char c in storedForeignReference)
            {
                if (!IsHexChar(c))
                    return false;
            }

            return true;
        }

        bool IsHexChar(char c)
        {
            return (c >= '0' && c <= '9') ||
                   (c >= 'a' && c <= 'f') ||
                   (c >= 'A' && c <= 'F');
        }

        void MapReferenceMarker(string reference, MarkerInfo marker)
        {
            // The first reference mapped for a marker name wins; later calls with the same name
            // leave both dictionaries unchanged.
            if (mMarkerNameReferenceMap.ContainsKey(marker.Name))
                return;

            mMarkerNameReferenceMap.Add(marker.Name, reference);

            mReferenceMarkerMap.Add(reference, marker);
        }

        RepositoryInfo mRepInfo;
        SyncStorage mSyncStorage;

        Dictionary<string, string> mMarkerNameReferenceMap = new Dictionary<string, string>();
        Dictionary<string, MarkerInfo> mReferenceMarkerMap = new Dictionary<string, MarkerInfo>();
        List<MarkerInfo> mMarkersWithoutMapping = new List<MarkerInfo>();

        const int SHA_LENGTH = 40;
    }
}
