/*
 * Turns user-supplied specs into objects that can carry an ACL and computes the branch-id list for
 * secured paths. GetExtendedObjectSpec parses a spec, rejects kinds that cannot carry an ACL and
 * pairs it with its server; GetObjectInfo then resolves it. For branches, ResolveBranchNames turns
 * every name into an id through a BranchNameIdDictionary. BuildBranchIdsFromAclParams starts from
 * the plain --branches entries, merges in previously known ids, applies the + and - edits and
 * rejects duplicates.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Acl
{
    /// <summary>
    /// Pairs a parsed object spec with the server string taken from it.
    /// </summary>
    public class ExtendedObjSpec
    {
        public string Server;
        public ObjectSpec ObjSpec;
    }

    /// <summary>
    /// Two-way map between branch ids and the names as typed. AddEntry overwrites, so if two names
    /// resolve to the same id, the id maps back to the later name while both names keep that id.
    /// Lookups that find nothing return string.Empty or -1 instead of throwing.
    /// </summary>
    class BranchNameIdDictionary
    {
        internal BranchNameIdDictionary()
        {
            IdToNames = new Dictionary<long, string>();
            NamesToIds = new Dictionary<string, long>();
        }

        internal void AddEntry(long id, string brName)
        {
            IdToNames[id] = brName;
            NamesToIds[brName] = id;
        }

        internal string GetBranchName(long id)
        {
            string result;
            if (!IdToNames.TryGetValue(id, out result))
                return string.Empty;
            return result;
        }

        internal long GetBranchId(string brName)
        {
            long result;
            if (!NamesToIds.TryGetValue(brName, out result))
                return -1;
            return result;
        }

        internal bool ContainsBranchName(string brName)
        {
            return NamesToIds.ContainsKey(brName);
        }

        Dictionary<long, string> IdToNames;
        Dictionary<string, long> NamesToIds;
    }

    public static class AclSpecHelper
    {
        public static ObjectInfo GetObjectInfo(
            RepositoryInfo defaultRepInfo,
            string objSpecStr,
            IUnityOrgResolver unityOrgResolver
        )
        {
            ExtendedObjSpec ex = GetExtendedObjectSpec(
                defaultRepInfo, objSpecStr, unityOrgResolver);

            if (ex == null)
                return null;

            return GetObjectInfo(defaultRepInfo, ex.ObjSpec);
        }

        public static ExtendedObjSpec GetExtendedObjectSpec(
            RepositoryInfo defaultRepInfo, 
            string objSpecStr,
            IUnityOrgResolver unityOrgResolver
        )
        {
            var specGenerator = new SpecGenerator(defaultRepInfo);
            ObjectSpec objSpec = specGenerator.GetObjectSpec(objSpecStr, unityOrgResolver);

            if (objSpec == null)
                specGenerator.ExceptIncorrectSpec(objSpecStr);

            // Changeset, revision, item, shelve and workspace specs each raise their own
            // CmClientException, and any other spec kind goes on to server extraction.
            if (objSpec is ChangesetSpec)
                throw new CmClientException("CANT_SET_ACL_ON_CHANGESETS");

            if (objSpec is BaseRevSpec)
                throw new CmClientException("CANT_SET_ACL_ON_REVISIONS");

            if (objSpec is ItemSpec)
                throw new CmClientException("CANT_SET_ACL_ON_ITEMS");

            if (objSpec is ShelveSpec)
                throw new CmClientException("CANT_SET_ACL_ON_SHELVESETS");

            if (objSpec is WorkspaceSpec)
                throw new CmClientException("CANT_SET_ACL_ON_WORKSPACES");

            // A spec whose server comes back null or empty is reported as incorrect through the
            // generator, in the same way as an unparsable spec.
            string server = specGenerator.GetServerFromSpec(objSpec);
            if (String.IsNullOrEmpty(server))
                specGenerator.ExceptIncorrectSpec(objSpecStr);

            ExtendedObjSpec result = new ExtendedObjSpec();
            result.ObjSpec = objSpec;
            result.Server = server;

            return result;
        }

        public static ObjectInfo GetObjectInfo(
            RepositoryInfo defaultRepInfo,
            ObjectSpec spec)
        {
            SpecResolver specResolver = new SpecResolver(defaultRepInfo);

            return specResolver.GetObjectInfoFromSpec(spec);
        }

        /// <summary>
        /// Resolves the names and then maps them back in input order, so the result keeps the order
        /// and repeats of branchNames.
        /// </summary>
        public static long[] TranslateBranchNamesToIds(
            RepositoryInfo defaultRepInfo,
            RepositorySpec repSpec,
            string[] branchNames,
            IUnityOrgResolver unityOrgResolver)
        {
            List<string> branchNamesList = new List<string>(branchNames);

            BranchNameIdDictionary nameIdDictionary = ResolveBranchNames(
                defaultRepInfo, repSpec, branchNamesList, unityOrgResolver);

            return GenerateBranchIdArray(branchNames, nameIdDictionary);
        }

        public static long[] BuildBranchIdsFromAclParams(
            RepositoryInfo defaultRepInfo,
            RepositorySpec repSpec,
            AclParams aclParams,
            IUnityOrgResolver unityOrgResolver)
        {
            return BuildBranchIdsFromAclParams(
                defaultRepInfo, repSpec, aclParams, new long[0], unityOrgResolver);
        }

        public static long[] BuildBranchIdsFromAclParams(
            RepositoryInfo defaultRepInfo,
            RepositorySpec repSpec,
            AclParams aclParams,
            long[] alreadyCalculatedSpecBranches,
            IUnityOrgResolver unityOrgResolver)
        {
            // Every named branch is resolved up front, including ones only being added or removed,
            // so an unknown branch or a branch from another repository throws before the list is
            // built.
            List<string> branchNamesToResolve = new List<string>();

            branchNamesToResolve.AddRange(aclParams.SecuredPathBranchesToAdd);
            branchNamesToResolve.AddRange(aclParams.SecuredPathBranchesToRemove);
            branchNamesToResolve.AddRange(aclParams.SecuredPathSpecBranches);

            BranchNameIdDictionary nameIdDictionary = ResolveBranchNames(
                defaultRepInfo, repSpec, branchNamesToResolve, unityOrgResolver);

            // The plain --branches entries form the base list. Previously calculated ids are
            // appended without repeats, then + entries are appended and - entries removed.
            List<long> securedPathSpecBranches = new List<long>(
                GenerateBranchIdArray(aclParams.SecuredPathSpecBranches, nameIdDictionary));

            AddAlreadyCalculatedSpecBranches(
                securedPathSpecBranches, alreadyCalculatedSpecBranches);

            long[] finalBranches = FilterBranchIds(
                securedPathSpecBranches, nameIdDictionary, aclParams);

            // Only the base list can carry repeats, because the later additions check Contains.
            // Listing the same plain branch twice, or two names for one branch, puts its id in
            // twice and raises DUPLICATED_BR_SPECIFIED.
            CheckDuplicates(finalBranches, nameIdDictionary);

            return finalBranches;
        }

        public static bool AreTheSameIds(long[] oldIDs, long[] newIDs)
        {
            // Order-insensitive check: the counts must be equal and every old id must appear in
            // the new list.
            List<long> oldIDList = new List<long>(oldIDs);
            List<long> newIDsList = new List<long>(newIDs);

            if (oldIDList.Count != newIDsList.Count)
                return false;

            foreach(long oldId in oldIDList)
                if (!newIDsList.Contains(oldId))
                    return false;

            return true;
        }

        static BranchNameIdDictionary ResolveBranchNames(
            RepositoryInfo defaultRepInfo,
            RepositorySpec repSpec,
            List<string> branchNames,
            IUnityOrgResolver unityOrgResolver)
        {
            // repSpec is first resolved against defaultRepInfo, and the resolver and generator are
            // then built on that repository, so branch names are read relative to it.
            RepositoryInfo repInfo =
                new SpecResolver(
                    defaultRepInfo).GetRepInfo(repSpec);

            SpecResolver specResolver = new SpecResolver(repInfo);

            SpecGenerator specGen = new SpecGenerator(repInfo);
            BranchNameIdDictionary result = new BranchNameIdDictionary();

            foreach (string branchName in branchNames)
            {
                // Names already resolved are skipped, so a branch listed in several option groups
                // is looked up only once.
                if (result.ContainsBranchName(branchName))
                    continue;

                BranchSpec branchSpec = specGen.GenBranchSpec(false, branchName,
                    unityOrgResolver);

                if (branchSpec == null)
                {
                    specGen.ExceptIncorrectSpec(branchName);
                }

                // Each branch spec must point at repSpec itself; a name qualified with another
                // repository throws DIFFERENT_REPOSITORY_BR_SPECS.
                if (!branchSpec.repSpec.Equals(repSpec))
                {
                    throw new CmClientException("DIFFERENT_REPOSITORY_BR_SPECS");
                }

                BranchInfo brInfoFromSpec = specResolver.GetObjectInfoFromSpec(
                    branchSpec) as BranchInfo;

                // A spec that resolves to nothing, or to an object that is not a branch, throws
                // BR_NOT_FOUND with the name as typed.
                if (brInfoFromSpec == null)
                {
                    throw new CmException("BR_NOT_FOUND", branchName);
                }

                result.AddEntry(brInfoFromSpec.Id, branchName);
            }

            return result;
        }

        static void AddAlreadyCalculatedSpecBranches(
            List<long> securedPathSpecBranches,
            long[] alreadyCalculatedSpecBranches)
        {
            // Appends only ids not already present and keeps the order of the base list.
            foreach(long id in alreadyCalculatedSpecBranches)
            {
                if (securedPathSpecBranches.Contains(id))
                    continue;

                securedPathSpecBranches.Add(id);
            }
        }

        static long[] FilterBranchIds(
            List<long> currentBranchIds,
            BranchNameIdDictionary nameIdDictionary,
            AclParams aclParams)
        {
            // removeIdsFromList holds the SecuredPathBranchesToAdd ids, which are appended, and
            // addIdsToList holds the SecuredPathBranchesToRemove ids, which are removed. Additions
            // run first, so a branch given with both + and - ends up absent.
            long[] removeIdsFromList = GenerateBranchIdArray(
                aclParams.SecuredPathBranchesToAdd, nameIdDictionary);

            long[] addIdsToList = GenerateBranchIdArray(
                aclParams.SecuredPathBranchesToRemove, nameIdDictionary);

            foreach (long idToAdd in removeIdsFromList)
            {
                if (currentBranchIds.Contains(idToAdd))
                    continue;

                currentBranchIds.Add(idToAdd);
            }

            foreach (long idToRemove in addIdsToList)
            {
                if (!currentBranchIds.Contains(idToRemove))
                    continue;

                currentBranchIds.Remove(idToRemove);
            }

            return currentBranchIds.ToArray();
        }

        static long[] GenerateBranchIdArray(
            string[] branchNames,
            BranchNameIdDictionary nameIdDictionary)
        {
            List<long> ids = new List<long>();

            long branchId;
            foreach (string brName in branchNames)
            {
                // Names missing from the dictionary map to -1 and are skipped.
                branchId = nameIdDictionary.GetBranchId(brName);
                if (branchId == -1)
                    continue;

                ids.Add(branchId);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Null or empty input has nothing to check. Otherwise the first repeated id raises
        /// DUPLICATED_BR_SPECIFIED, naming the branch stored for that id.
        /// </summary>
        static void CheckDuplicates(
            long[] newBrIds,
            BranchNameIdDictionary nameIdDictionary)
        {
            if (newBrIds == null || newBrIds.Length == 0)
                return;

            List<long> newBrIdsTmp = new List<long>();

            foreach(long id in newBrIds)
            {
                if (newBrIdsTmp.Contains(id))
                {
                    ThrowDuplicatedIdExpection(nameIdDictionary, id);
                    break;
                }

                newBrIdsTmp.Add(id);
            }
        }

        static void ThrowDuplicatedIdExpection(
            BranchNameIdDictionary nameIdDictionary, long id)
        {
            string duplicatedBranchName =
                nameIdDictionary.GetBranchName(id);

            throw new CmClientException("DUPLICATED_BR_SPECIFIED",
                duplicatedBranchName);
        }
    }
}
