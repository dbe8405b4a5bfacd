/*
 * Runs clone and push/pull replication commands. Clone first checks the source and destination
 * repository specs. It then reuses an empty destination or creates one, turns its options into
 * ReplicationOptions and hands over to Replicate. Replicate resolves the source branch or
 * changeset, the destination repository, the remote server and that server's profile and
 * credentials. It then previews, replicates while redrawing a console progress display, or
 * replicates silently and prints a summary. A package path swaps direct server-to-server
 * replication for a package export (push) or import (pull), and a direct run is retried once after
 * the encryption configuration is set up.
 */
using System;
using System.Collections;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Encryption;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Replication
{
    /// <summary>
    /// Both public entry points return 0 on success and 1 on the failures they detect themselves.
    /// Most spec, branch or changeset resolution failures surface as thrown CmException instead.
    /// </summary>
    public class ReplicationCmdImpl : CmdImpl
    {
        public ReplicationCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Clones the source repository into a destination that either does not exist yet or holds
        /// a single changeset. Each rejected case is reported through the notifier before returning
        /// 1.
        /// </summary>
        public int Clone(
            RepositoryInfo currentRepository,
            CloneOptions cloneOptions,
            bool bIsOutputRedirected,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGen = new SpecGenerator(currentRepository);

            RepositorySpec srcRepSpec = specGen.GenRepositorySpec(
                false, cloneOptions.SourceRepository, unityOrgResolver);

            // A null spec means the source text could not be parsed as a repository, so the error
            // shows the raw SourceRepository text rather than a display string.
            if (srcRepSpec == null)
            {
                NotifyError(string.Format(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ErrorCloneSrcRepNotFound), cloneOptions.SourceRepository));
                return 1;
            }

            // A package clone needs no destination repository. It skips all destination checks and
            // passes a null destination, so CloneToReplicationOptions picks Push, which
            // ReplicateFromPackage maps to a package export of the source.
            if (cloneOptions.PackagePath != null)
            {
                return Replicate(
                    currentRepository,
                    CloneOps.CloneToReplicationOptions(cloneOptions, srcRepSpec, null),
                    bIsOutputRedirected, unityOrgResolver);
            }

            // The destination defaults to the source repository's name. An empty DestinationSpec
            // gives that name on the client's default server, and a server-only spec gives that
            // name on that server. Otherwise a full repository spec is used if its name passes
            // validation, and null comes back if it does not.
            RepositorySpec dstRepSpec = CloneOps.GetCloneDestinationRepositorySpec(
                specGen, srcRepSpec.Name, cloneOptions.DestinationSpec, unityOrgResolver);

            if (dstRepSpec == null)
            {
                NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorCloneDstRepNotFound));
                return 1;
            }

            // Cloning onto the same repository spec is rejected before any destination repository
            // is checked or created.
            if (srcRepSpec.Equals(dstRepSpec))
            {
                NotifyError(string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ErrorCloneSrcAndDstEquals),
                    srcRepSpec.ToDisplayString()));
                return 1;
            }

            RepositoryInfo dstRepInfo = null;

            // An existing destination is reused only when IsRepositoryEmpty accepts it. Any other
            // existing repository aborts with 1, so a clone does not replicate into one that
            // already has history.
            if (CloneOps.RepositoryExists(dstRepSpec, out dstRepInfo))
            {
                if (!CloneOps.IsRepositoryEmpty(mCmdNotifier, dstRepInfo))
                {
                    NotifyError(string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ErrorCloneDstRepNotEmpty),
                        dstRepSpec.ToDisplayString()));
                    return 1;
                }

                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CloneDstRepositoryAlreadyExists),
                    dstRepSpec.ToDisplayString()));
            }
            else
            {
                // A missing destination is created as a VCS repository, and its info becomes the
                // repository Replicate works against.
                dstRepInfo = CloneOps.CreateRepository(mCmdNotifier, dstRepSpec);

                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CloneDstRepositoryCreated),
                    dstRepSpec.ToDisplayString()));
            }

            // The destination info is passed as the context repository, and the source is the
            // source repository's /main branch built by CloneToReplicationOptions.
            return Replicate(
                dstRepInfo,
                CloneOps.CloneToReplicationOptions(cloneOptions, srcRepSpec, dstRepSpec),
                bIsOutputRedirected,
                unityOrgResolver);
        }

        /// <summary>
        /// Order matters here. The remote profile is built before the source and destination are
        /// resolved, because the resolve helpers save it as a temporary profile before reaching the
        /// remote side. Credentials are then recomputed from whatever profile the manager holds for
        /// that server.
        /// </summary>
        public int Replicate(
            RepositoryInfo currentRepInfo,
            ReplicationOptions options,
            bool bIsOutputRedirected,
            IUnityOrgResolver unityOrgResolver)
        {
            // A changeset source is only tried in hydrate mode. When it yields a spec, the branch
            // lookup is skipped, so at most one of csSpec and srcBranch is non-null.
            ChangesetSpec csSpec = ReplicationOps.GetSourceChangeset(
                currentRepInfo, options.IsHydrate, options.SourceBranch, unityOrgResolver);

            BranchSpec srcBranch = csSpec != null ? null : ReplicationOps.GetSourceBranch(
                currentRepInfo, options.SourceBranch, unityOrgResolver);

            // An empty DestinationRepository gives null here. Non-empty text that does not parse
            // goes through ExceptIncorrectSpec.
            RepositorySpec dstRepo = ReplicationOps.GetDestinationRepository(
                options.DestinationRepository, unityOrgResolver);

            // Hydrate with no explicit destination derives one from the source branch or
            // changeset. If nothing can be derived, the command stops with 1 and names the source
            // in the error.
            if (options.IsHydrate && dstRepo == null)
            {
                dstRepo = ReplicationOps.CalculateHydrateRepository(srcBranch, csSpec);

                if (dstRepo == null)
                {
                    NotifyError(string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorReplicateHydrateSourceNotFound),
                        GetSourceNameFromSpec(srcBranch, csSpec)));
                    return 1;
                }
            }

            // Push and hydrate talk to the destination's server, and a plain pull talks to the
            // source branch's server. The result is null when that spec is missing, for example a
            // pull with no source branch.
            string remoteServer = ReplicationOps.GetRemoteServer(
                options.Operation, options.IsHydrate, srcBranch, dstRepo);

            // This flag is true only when no auth mode or file was given and the profile manager
            // already had a profile for remoteServer. In that case the profile is never swapped by
            // AdjustRemoteProfile later.
            bool bLoadedProfileFromRemoteServer;
            ServerProfile profile = ReplicationOps.GetRemoteServerProfile(
                options.AuthMode, options.AuthData, options.AuthFile, options.User, options.Password,
                remoteServer, out bLoadedProfileFromRemoteServer);

            Credentials remoteCredentials = CmConnection.Get()
                .GetRemoteCredsForProfile(profile);

            // Null credentials end the command with 1; no error message is emitted at this point.
            if (remoteCredentials == null)
                return 1;

            RepositoryInfo srcRepInfo = null;
            BranchInfo srcBranchInfo = null;

            // Both resolvers fill srcRepInfo through their out parameter. If neither a branch nor
            // a changeset was given, srcRepInfo and srcBranchInfo stay null.
            if (srcBranch != null)
            {
                srcBranchInfo = ReplicationOps.ResolveSourceBranch(options.Operation, srcBranch,
                    options.SourceBranch, profile, options.IsClone, options.IsHydrate, out srcRepInfo);
            }

            if (csSpec != null)
            {
                srcBranchInfo = ReplicationOps.ResolveSourceBranchForChangeset(options.Operation,
                    csSpec, options.SourceBranch, profile, options.IsHydrate, out srcRepInfo);
            }

            // After the source is resolved, the profile the manager now holds for remoteServer, if
            // any, replaces the built one. Credentials are recomputed so they match that profile.
            if (!bLoadedProfileFromRemoteServer)
            {
                ReplicationOps.AdjustRemoteProfile(remoteServer, ref profile);

                remoteCredentials = CmConnection.Get().
                    GetRemoteCredsForProfile(profile);
            }

            RepositoryInfo dstRepInfo = null;

            if (dstRepo != null)
            {
                dstRepInfo = ReplicationOps.ResolveDestinationRepository(options.Operation,
                    dstRepo, profile, options.IsHydrate);

                // Same adjustment again, because resolving the destination can also save the
                // profile as temporary.
                if (!bLoadedProfileFromRemoteServer)
                {
                    ReplicationOps.AdjustRemoteProfile(remoteServer, ref profile);

                    remoteCredentials = CmConnection.Get().
                        GetRemoteCredsForProfile(profile);
                }
            }

            // Preview looks up pending changesets by the source branch GUID and returns 0 without
            // replicating anything. It therefore relies on a source branch or changeset having
            // been resolved.
            if (options.IsPreview)
            {
                ReplicationOps.PerformReplicationPreview(options.Operation,
                    srcRepInfo, srcBranchInfo.GUID, dstRepInfo, remoteCredentials, mCmdNotifier);
                return 0;
            }

            // Interactive output gets a progress display that moves the cursor and redraws in
            // place. Redirected output gets a silent run followed by a printed summary.
            if (!bIsOutputRedirected)
            {
                // Clones pass no branch info; ResolveSourceBranch already returns null for clones,
                // and this keeps the call explicit.
                ReplicationOps.ReplicateWithProgress(options.Operation, srcRepInfo,
                    options.IsClone ? null : srcBranchInfo,
                        dstRepInfo, remoteCredentials,
                        options.PackagePath,
                        options.StartCset,
                        options.EndCset,
                        options.PackageVersion,
                        options.TranslationMode,
                        options.TranslationTable,
                        options.FetchOptions,
                        mCmdNotifier);
                return 0;
            }

            ReplicationStatus replicationStatus = ReplicationOps.ReplicateInSilentMode(options.Operation, srcRepInfo,
                options.IsClone ? null : srcBranchInfo,
                    dstRepInfo, remoteCredentials,
                    options.PackagePath,
                    options.StartCset,
                    options.EndCset,
                    options.PackageVersion,
                    options.TranslationMode,
                    options.TranslationTable,
                    options.FetchOptions,
                    mCmdNotifier);

            // The counters summary is printed only on the silent path; the progress path shows
            // status through the redrawn display.
            ReplicationOps.PrintReplicaStatus(replicationStatus, mCmdNotifier);
            return 0;
        }

        /// <summary>
        /// Builds the source name used in the hydrate-not-found error. A branch gives its printable
        /// name, prefixed with "brguid:" for GUID specs. Otherwise the changeset gives "cs:" plus
        /// its GUID or number, so changeset number 42 gives "cs:42". The method expects one of the
        /// two arguments to be non-null.
        /// </summary>
        static string GetSourceNameFromSpec(BranchSpec branchSpec, ChangesetSpec csSpec)
        {
            if (branchSpec != null)
            {
                string s = branchSpec.GetPrintableName();
                return (branchSpec is BranchGuidSpec) ? "brguid:" + s : s;
            }
            else
                return (csSpec is GuidChangesetSpec) ?
                    "cs:" + ((GuidChangesetSpec)csSpec).csGuid.ToString() : "cs:" + csSpec.csNumber.ToString();
        }

        /// <summary>
        /// Push contacts the destination server and exports when a package is given; Pull contacts
        /// the source server and imports when a package is given.
        /// </summary>
        public enum Operation { Push, Pull }

        /// <summary>
        /// Inputs to Replicate. A null PackagePath selects direct replication. StartCset, EndCset
        /// and PackageVersion keep -1 unless set, and only the package export path reads them.
        /// </summary>
        public class ReplicationOptions
        {
            public Operation Operation;
            public bool IsClone;
            public string SourceBranch;
            public string DestinationRepository;
            public string PackagePath = null;
            public long StartCset = -1;
            public long EndCset = -1;
            public int PackageVersion = -1;
            public EnumReplicationSEIDTranslationMode TranslationMode;
            public SEIDTranslationTable TranslationTable;
            public FetchOptions FetchOptions;
            public bool IsPreview;
            public string AuthMode;
            public string AuthData;
            public string AuthFile;
            public string User;
            public string Password;

            /// <summary>
            /// These flags are derived from the FetchOptions bitmask. For example,
            /// Hydrate|FetchAcls makes IsHydrate and IsFetchAcls true and IsNoData false. IsHydrate
            /// changes how the source, destination and remote server are chosen.
            /// </summary>
            public bool IsHydrate { get { return (FetchOptions & FetchOptions.Hydrate) != 0; } }
            public bool IsNoData { get { return (FetchOptions & FetchOptions.NoData) != 0; } }
            public bool IsFetchAcls { get { return (FetchOptions & FetchOptions.FetchAcls) != 0; } }
        }

        /// <summary>
        /// Inputs to Clone. CloneToReplicationOptions copies them field by field and adds the
        /// operation, the /main source branch and the fetch flags.
        /// </summary>
        public class CloneOptions
        {
            public string SourceRepository;
            public string DestinationSpec;
            public string PackagePath;
            public EnumReplicationSEIDTranslationMode TranslationMode;
            public SEIDTranslationTable TranslationTable;
            public string AuthMode;
            public string AuthData;
            public string AuthFile;
            public string User;
            public string Password;
        }

        /// <summary>
        /// Stateless helpers for Replicate. They resolve specs, build server profiles, run the
        /// replication operations and print their results.
        /// </summary>
        static class ReplicationOps
        {
            /// <summary>
            /// Outside hydrate mode this always returns null, so the source text is treated only as
            /// a branch spec.
            /// </summary>
            internal static ChangesetSpec GetSourceChangeset(
                RepositoryInfo currentRepInfo,
                bool bIsHydrate,
                string srcBranch,
                IUnityOrgResolver unityOrgResolver)
            {
                if (!bIsHydrate)
                    return null;

                SpecGenerator specGen = new SpecGenerator(currentRepInfo);

                return specGen.GenChangesetSpec(true, srcBranch, unityOrgResolver);
            }

            /// <summary>
            /// An empty source means no branch. Text that does not give a branch spec with a
            /// repository throws NO_REP_FOR_CLIENT_SPEC, with the raw text and a sample spec as
            /// message arguments.
            /// </summary>
            internal static BranchSpec GetSourceBranch(
                RepositoryInfo currentRepInfo,
                string srcBranch,
                IUnityOrgResolver unityOrgResolver)
            {
                if (string.IsNullOrEmpty(srcBranch))
                    return null;

                SpecGenerator specGen = new SpecGenerator(currentRepInfo);

                BranchSpec branchSpec = specGen.GenBranchSpec(
                    false, srcBranch, unityOrgResolver);

                if (branchSpec == null || branchSpec.repSpec == null)
                    throw new CmException(
                        "NO_REP_FOR_CLIENT_SPEC",
                        srcBranch, "br:/main/task001@rep:default@localhost:8084");

                return branchSpec;
            }

            /// <summary>
            /// This uses a SpecGenerator with no context repository, so the destination text is
            /// parsed on its own.
            /// </summary>
            internal static RepositorySpec GetDestinationRepository(
                string dstRepo, IUnityOrgResolver unityOrgResolver)
            {
                if (string.IsNullOrEmpty(dstRepo))
                    return null;

                SpecGenerator specGen = new SpecGenerator();

                RepositorySpec repSpec = specGen.GenRepositorySpec(
                    false, dstRepo, unityOrgResolver);

                // ExceptIncorrectSpec handles unparsable destination text; the null return is
                // reached only if that call returns normally.
                if (repSpec == null)
                {
                    specGen.ExceptIncorrectSpec(dstRepo);
                    return null;
                }

                return repSpec;
            }

            /// <summary>
            /// If both arguments were given, the changeset result would win because it is assigned
            /// last. Replicate never passes both.
            /// </summary>
            internal static RepositorySpec CalculateHydrateRepository(
                BranchSpec srcBranch, ChangesetSpec srcCset)
            {
                RepositorySpec result = null;

                if (srcBranch != null)
                {
                    result = HydrateSourceRepositoryCalculator.GetBranchSourceRepository(srcBranch);
                }

                if (srcCset != null)
                {
                    result = HydrateSourceRepositoryCalculator.GetChangesetSourceRepository(srcCset);
                }

                return result;
            }

            /// <summary>
            /// Example: a pull of a branch whose repository spec names server S returns S, while a
            /// push or hydrate to a repository on server D returns D.
            /// </summary>
            internal static string GetRemoteServer(Operation operation, bool bIsHydrate, BranchSpec srcBranch, RepositorySpec repSpec)
            {
                if (operation == Operation.Push || bIsHydrate)
                    return repSpec == null ? null : repSpec.Server;

                if (srcBranch != null && srcBranch.repSpec != null)
                    return srcBranch.repSpec.Server;

                return null;
            }

            /// <summary>
            /// Precedence runs in this order. An invalid parameter combination gives a null
            /// profile, and an auth file builds the profile from the file. With no auth mode, a
            /// stored profile for the server is used, then the client default profile when there is
            /// no server, then a default profile created for the server. With an auth mode, a user
            /// and password pair wins over authData.
            /// </summary>
            internal static ServerProfile GetRemoteServerProfile(
                string authMode,
                string authData,
                string authFile,
                string user,
                string password,
                string remoteServer,
                out bool bLoadedFromProfile)
            {
                // The out flag is reset first, so every return except the stored-profile one
                // reports false.
                bLoadedFromProfile = false;

                if (!CheckAuthenticationParameters(
                    authMode, authData, authFile, user, password))
                {
                    return null;
                }

                // The check is for null, not empty; an empty path reaches CreateProfileFromFile,
                // which throws for it.
                if (authFile != null)
                    return CreateProfileFromFile(remoteServer, authFile);

                if (authMode == null)
                {
                    ServerProfile profileForServer =
                        CmConnection.Get().GetProfileManager().GetProfileForServer(remoteServer);

                    if (profileForServer != null)
                    {
                        mLog.InfoFormat("User profile [{0}] to connect to server [{1}]",
                            profileForServer.Name, remoteServer);

                        bLoadedFromProfile = true;
                        return profileForServer;
                    }

                    // With no server and no stored profile, the command falls back to the client's
                    // default profile.
                    if (string.IsNullOrEmpty(remoteServer))
                        return ClientConfig.Get().GetDefaultProfile();

                    return ClientConfig.Get().CreateDefaultProfileForServer(remoteServer);
                }

                // An unknown mode name already made CheckAuthenticationParameters throw from its
                // own parse, so this parse only sees valid names.
                SEIDWorkingMode seidWorkingMode = ParseSEIDWorkingMode(authMode);

                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                {
                    return ProfileManager.CreateProfile(remoteServer, seidWorkingMode,
                        UserInfo.GetSecurityConfigStr(seidWorkingMode, user, password));
                }

                return ProfileManager.CreateProfile(remoteServer, seidWorkingMode, authData);
            }

            /// <summary>
            /// The function returns true when no mode is given or an auth file is given, since the
            /// file overrides the other arguments. Name, NameID and AD modes are rejected when a
            /// user is supplied. LDAP and UP modes need either authData or both user and password.
            /// Any other mode is rejected. For example, LDAP mode with only a user returns false,
            /// which gives Replicate a null profile.
            /// </summary>
            static bool CheckAuthenticationParameters(
                string authMode,
                string authData,
                string authFile,
                string user,
                string password)
            {
                if (string.IsNullOrEmpty(authMode))
                    return true;

                if (!string.IsNullOrEmpty(authFile))
                    return true;

                var wkMode = ParseSEIDWorkingMode(authMode);
                switch (wkMode)
                {
                    case SEIDWorkingMode.NameWorkingMode:
                    case SEIDWorkingMode.NameIDWorkingMode:
                    case SEIDWorkingMode.ADWorkingMode:
                        if (!string.IsNullOrEmpty(user))
                            return false;
                        break;

                    case SEIDWorkingMode.LDAPWorkingMode:
                    case SEIDWorkingMode.UPWorkingMode:
                        if (!string.IsNullOrEmpty(authData))
                            return true;

                        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                            return true;

                        return false;

                    default:
                        return false;
                }
                return true;
            }

            /// <summary>
            /// The auth file holds the mode name on its first line and the auth data on its second;
            /// any later lines are ignored. A missing file or an empty first or second line throws
            /// a CmException naming the file.
            /// </summary>
            static ServerProfile CreateProfileFromFile(string remoteServer, string authFile)
            {
                if (string.IsNullOrEmpty(authFile) ||
                    !File.Exists(authFile))
                {
                    throw new CmException(
                        "REPLICATION_ERROR_TRYINGTOSETUPAUTHDATAFROMFILE_FILEDOESNTEXIST",
                        authFile);
                }

                string firstLine,
                       secondLine;
                // The reader is disposed before parsing, so the file is already closed if the mode
                // name turns out to be invalid.
                using (var reader = new StreamReader(authFile))
                {
                    firstLine = reader.ReadLine();
                    secondLine = reader.ReadLine();
                }

                if (string.IsNullOrEmpty(firstLine) ||
                    string.IsNullOrEmpty(secondLine))
                {
                    throw new CmException(
                        "REPLICATION_ERROR_TRYINGTOSETUPAUTHDATAFROMFILE_NODATA",
                        authFile);
                }

                var wkMode = ParseSEIDWorkingMode(firstLine);
                return ProfileManager.CreateProfile(remoteServer, wkMode, secondLine);
            }

            /// <summary>
            /// The mode is matched case-insensitively against the enum member names, so
            /// "upworkingmode" gives UPWorkingMode. Numeric text matches no name and throws
            /// REPLICATION_ERROR_WRONGAUTHMODE.
            /// </summary>
            static SEIDWorkingMode ParseSEIDWorkingMode(string authMode)
            {
                var modes = Enum.GetValues (typeof (SEIDWorkingMode)) as SEIDWorkingMode[];
                foreach (var item in modes)
                {
                    if (item.ToString ().Equals (authMode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return item;
                    }
                }

                throw new CmException(
                        "REPLICATION_ERROR_WRONGAUTHMODE",
                        authMode);
            }

            /// <summary>
            /// Resolves the source branch and fills its repository info. On a plain pull the source
            /// is remote, so the profile is saved as temporary before SpecResolver reaches it.
            /// </summary>
            internal static BranchInfo ResolveSourceBranch(
                Operation operation,
                BranchSpec brSpec,
                string srcBranch,
                ServerProfile remoteProfile,
                bool bIsClone,
                bool bIsHydrate,
                out RepositoryInfo repInfo)
            {
                repInfo = null;
                long brId = -1;
                if (operation != Operation.Push && !bIsHydrate)
                    CmConnection.Get().GetProfileManager().SaveTemporaryProfile(remoteProfile);

                SpecResolver specResolver = new SpecResolver();
                brId = specResolver.GetObjectIdFromSpec(brSpec);

                repInfo = specResolver.GetRepInfo(brSpec.repSpec);

                // A branch whose repository cannot be resolved throws the same
                // NO_REP_FOR_CLIENT_SPEC error as GetSourceBranch.
                if (repInfo == null)
                    throw new CmException(
                        "NO_REP_FOR_CLIENT_SPEC",
                        srcBranch, "br:/main/task001@rep:default@localhost:8084");

                BranchInfo result = null;

                // A clone needs only the repository info, so it returns null without fetching the
                // branch.
                if (bIsClone)
                    return result;

                result = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                    repInfo.Id, brId);

                if (result == null)
                    throw new CmException("BR_NOT_FOUND", srcBranch);

                return result;
            }

            /// <summary>
            /// Maps a changeset to the branch that contains it. The returned BranchInfo carries Id
            /// -1 and Changeset set to the requested changeset. For example, changeset 57 on branch
            /// 12 gives branch 12's info with Id -1 and Changeset 57, which the caller later reads
            /// for its GUID.
            /// </summary>
            internal static BranchInfo ResolveSourceBranchForChangeset(
                Operation operation,
                ChangesetSpec csetSpec,
                string srcCset,
                ServerProfile remoteProfile,
                bool bIsHydrate,
                out RepositoryInfo repInfo)
            {
                repInfo = null;

                if (operation != Operation.Push && !bIsHydrate)
                    CmConnection.Get().GetProfileManager().SaveTemporaryProfile(remoteProfile);

                SpecResolver specResolver = new SpecResolver();

                ChangesetInfo csetInfo = specResolver.GetObjectInfoFromSpec(csetSpec) as ChangesetInfo;

                // A spec that does not resolve to a ChangesetInfo throws CS_NOT_FOUND with the
                // caller's raw text.
                if (csetInfo == null)
                    throw new CmException("CS_NOT_FOUND", srcCset);

                repInfo = specResolver.GetRepInfo(csetSpec.repSpec);

                BranchInfo result = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                    repInfo.Id, csetInfo.BranchId);

                if (result == null)
                    throw new CmException("BR_NOT_FOUND", csetInfo.BranchId);

                result.Id = -1;
                result.Changeset = csetInfo.ChangesetId;
                return result;
            }

            /// <summary>
            /// The caller's profile is replaced only when the profile manager holds one for
            /// remoteServer; otherwise it is left untouched.
            /// </summary>
            internal static void AdjustRemoteProfile(
                string remoteServer, ref ServerProfile remoteProfile)
            {
                ServerProfile profile = CmConnection.Get().
                    GetProfileManager().GetProfileForServer(remoteServer);

                if (profile == null)
                    return;

                remoteProfile = profile;
            }

            /// <summary>
            /// This mirrors the source-side rule: push and hydrate read the destination on the
            /// remote side, so the profile is saved as temporary before resolving it.
            /// </summary>
            internal static RepositoryInfo ResolveDestinationRepository(
                Operation operation,
                RepositorySpec repSpec,
                ServerProfile remoteProfile,
                bool bIsHydrate)
            {
                if (operation == Operation.Push || bIsHydrate)
                    CmConnection.Get().GetProfileManager().SaveTemporaryProfile(remoteProfile);

                SpecResolver specResolver = new SpecResolver();
                return specResolver.GetRepInfo(repSpec);
            }

            /// <summary>
            /// Computes the changesets that would move in the given direction for the branch GUID
            /// and prints them; nothing is written to either repository by this method.
            /// </summary>
            internal static void PerformReplicationPreview(
                Operation operation,
                RepositoryInfo srcRepInfo,
                Guid branchGuid,
                RepositoryInfo dstRepInfo,
                Credentials remoteCredentials,
                ICmdNotifier cmdNotifier)
            {
                bool bPull = operation == Operation.Pull;

                DirectReplicationOperation op = new DirectReplicationOperation(cmdNotifier);

                PendingChangesets pendingCsets = op.RunPreview(
                    srcRepInfo, branchGuid, dstRepInfo, remoteCredentials, bPull);

                PrintReplicaPreview(pendingCsets, cmdNotifier);
            }

            /// <summary>
            /// Push exports the source branch to the package file, passing Guid.Empty when there is
            /// no branch info, as in a clone. Pull imports the package into the destination. Only
            /// the export reads the changeset range, version and ACL flag, and only the import
            /// reads the translation settings.
            /// </summary>
            internal static ReplicationStatus ReplicateFromPackage(
                Operation operation,
                RepositoryInfo srcRepInfo,
                BranchInfo srcBrInfo,
                RepositoryInfo dstRepInfo,
                string package,
                long startCset,
                long endCset,
                int packageVersion,
                EnumReplicationSEIDTranslationMode translationMode,
                SEIDTranslationTable translationTable,
                FetchOptions fetchOptions,
                ICmdNotifier notifier)
            {
                return operation == Operation.Push ?
                    ReplicationExportPackage(
                        srcRepInfo, srcBrInfo == null ? Guid.Empty : srcBrInfo.GUID,
                        (fetchOptions & FetchOptions.FetchAcls) != 0,
                        package,
                        startCset,
                        endCset,
                        packageVersion,
                        notifier) :
                    ReplicationImportPackage(dstRepInfo,
                        package, translationMode, translationTable, notifier);
            }

            /// <summary>
            /// Runs the replication without progress and returns its status. Package runs get no
            /// retry; a direct run is retried once when encryption configuration can be set without
            /// prompting.
            /// </summary>
            internal static ReplicationStatus ReplicateInSilentMode(
                Operation operation,
                RepositoryInfo srcRepInfo,
                BranchInfo srcBrInfo,
                RepositoryInfo dstRepInfo,
                Credentials remoteCredentials,
                string package,
                long startCset,
                long endCset,
                int packageVersion,
                EnumReplicationSEIDTranslationMode translationMode,
                SEIDTranslationTable translationTable,
                FetchOptions fetchOptions,
                ICmdNotifier notifier)
            {
                if (!string.IsNullOrEmpty(package))
                {
                    return ReplicateFromPackage(
                        operation, srcRepInfo, srcBrInfo, dstRepInfo, package,
                        startCset,
                        endCset,
                        packageVersion,
                        translationMode,
                        translationTable,
                        fetchOptions, notifier);
                }

                bool bFetch = operation == Operation.Pull;

                try
                {
                    return ReplicateWithoutPackage(
                        notifier,
                        srcRepInfo,
                        srcBrInfo,
                        dstRepInfo,
                        remoteCredentials,
                        fetchOptions,
                        translationMode,
                        translationTable,
                        bFetch);
                }
                catch (Exception ex)
                {
                    // The encryption setting is applied to the destination on a pull and to the
                    // source on a push, and the other side is named as the remote server.
                    string serverToConfigure = bFetch ? dstRepInfo.Server : srcRepInfo.Server;
                    string remoteServer = bFetch ? srcRepInfo.Server : dstRepInfo.Server;

                    // The call rethrows with its original stack unless all three hold: the failure
                    // is a missing-encryption error, the user is an admin on that server, and the
                    // silent setup succeeds. A failure of the retry propagates.
                    if (!IsServerEncryptionConfigurationMissing(ex, serverToConfigure) ||
                        !MissingEncryptionConfigurationHandler.SetServerEncryptionInSilentMode(
                            serverToConfigure, remoteServer))
                    {
                        throw;
                    }

                    return ReplicateWithoutPackage(
                        notifier,
                        srcRepInfo,
                        srcBrInfo,
                        dstRepInfo,
                        remoteCredentials,
                        fetchOptions,
                        translationMode,
                        translationTable,
                        bFetch);
                }
            }

            /// <summary>
            /// Runs the same work as ReplicateInSilentMode but polls a ReplicationNotifier to
            /// redraw progress. The resulting status is not returned or printed here.
            /// </summary>
            internal static void ReplicateWithProgress(
                Operation operation,
                RepositoryInfo srcRepInfo,
                BranchInfo srcBrInfo,
                RepositoryInfo dstRepInfo,
                Credentials remoteCredentials,
                string package,
                long startCset,
                long endCset,
                int packageVersion,
                EnumReplicationSEIDTranslationMode translationMode,
                SEIDTranslationTable translationTable,
                FetchOptions fetchOptions,
                ICmdNotifier cmdNotifier)
            {
                ReplicationNotifier replicationNotifier = new ReplicationNotifier();

                if (!string.IsNullOrEmpty(package))
                {
                    RunWithProgress(
                        cmdNotifier,
                        replicationNotifier,
                        () => { ReplicateFromPackage(operation, srcRepInfo, srcBrInfo, dstRepInfo, package,
                             startCset, endCset, packageVersion,
                             translationMode, translationTable, fetchOptions, replicationNotifier);
                        });

                    return;
                }

                // A worker exception reaches this catch because the first progress callback
                // rethrows the exception stored on the waiter.
                bool bFetch = operation == Operation.Pull;

                try
                {
                    RunWithProgress(
                        cmdNotifier,
                        replicationNotifier,
                        () =>
                        {
                            ReplicateWithoutPackage(
                                replicationNotifier,
                                srcRepInfo,
                                srcBrInfo,
                                dstRepInfo,
                                remoteCredentials,
                                fetchOptions,
                                translationMode,
                                translationTable,
                                bFetch);
                        });
                }
                catch (Exception ex)
                {
                    string serverToConfigure = bFetch ? dstRepInfo.Server : srcRepInfo.Server;
                    string remoteServer = bFetch ? srcRepInfo.Server : dstRepInfo.Server;

                    // The interactive variant receives cmdNotifier, unlike the silent one, and the
                    // same three conditions decide whether a retry happens.
                    if (!IsServerEncryptionConfigurationMissing(ex, serverToConfigure) ||
                        !MissingEncryptionConfigurationHandler.SetServerEncryption(
                            serverToConfigure, remoteServer, cmdNotifier))
                    {
                        throw;
                    }

                    // The retry reuses the same replicationNotifier with a fresh progress builder
                    // and cursor bookkeeping.
                    RunWithProgress(
                        cmdNotifier,
                        replicationNotifier,
                        () =>
                        {
                            ReplicateWithoutPackage(
                                replicationNotifier,
                                srcRepInfo,
                                srcBrInfo,
                                dstRepInfo,
                                remoteCredentials,
                                fetchOptions,
                                translationMode,
                                translationTable,
                                bFetch);
                        });
                }
            }

            /// <summary>
            /// Runs one direct server-to-server replication; bFetch is true for a pull and selects
            /// the direction inside DirectReplicationOperation.
            /// </summary>
            static ReplicationStatus ReplicateWithoutPackage(
                ICmdNotifier notifier,
                RepositoryInfo srcRepInfo,
                BranchInfo srcBranchInfo,
                RepositoryInfo dstRepInfo,
                Credentials auth,
                FetchOptions fetchOptions,
                EnumReplicationSEIDTranslationMode translationMode,
                SEIDTranslationTable translationTable,
                bool bFetch)
            {
                DirectReplicationOperation op = new DirectReplicationOperation(notifier);

                op.Run(srcRepInfo, srcBranchInfo, dstRepInfo, auth,
                    fetchOptions, translationMode, translationTable, bFetch);

                return op.GetStatus();
            }

            /// <summary>
            /// A retry is allowed only when the exception signals missing encryption configuration
            /// and the current user is an admin on the server that would receive it.
            /// </summary>
            static bool IsServerEncryptionConfigurationMissing(Exception ex, string currentServer)
            {
                if (!MissingEncryptionConfigurationChecker.IsServerEncryptionNeededException(ex))
                    return false;

                if (!MissingEncryptionConfigurationChecker.IsAdminUser(currentServer))
                    return false;

                return true;
            }

            static ReplicationStatus ReplicationExportPackage(
                RepositoryInfo srcRepInfo,
                Guid srcBranch,
                bool bFetchAcls,
                string packageFile,
                long startCset,
                long endCset,
                int packageVersion,
                ICmdNotifier notifier)
            {
                ExportPackageOperation op = new ExportPackageOperation(notifier);

                op.Run(srcRepInfo, srcBranch, startCset, endCset, bFetchAcls, packageFile, packageVersion);

                return op.GetStatus();
            }

            static ReplicationStatus ReplicationImportPackage(
                RepositoryInfo dstRepInfo,
                string packageFile,
                EnumReplicationSEIDTranslationMode translationMode,
                SEIDTranslationTable translationTable,
                ICmdNotifier notifier)
            {
                ImportPackageOperation op = new ImportPackageOperation(notifier);

                op.Run(dstRepInfo, packageFile, translationMode, translationTable);

                return op.GetStatus();
            }

            /// <summary>
            /// Runs the operation through CmThreadWaiter with two UI callbacks that share
            /// linesWritten. The first callback redraws the current progress and rethrows any
            /// exception the waiter stored. The second skips empty messages, redraws, and records
            /// the message's LineCount, so the next redraw moves the cursor up over exactly that
            /// block.
            /// </summary>
            static void RunWithProgress(
                ICmdNotifier cmdNotifier,
                ReplicationNotifier replicationNotifier,
                Action threadOperationDelegate)
            {
                ReplicationProgressBuilder progressBuilder = new ReplicationProgressBuilder();

                // This starts at 0, so the first draw does not move the cursor.
                int linesWritten = 0;
                CmThreadWaiter waiterThreadToUpdateUI = new CmThreadWaiter();

                waiterThreadToUpdateUI.Execute(
                    threadOperationDelegate,
                    () =>
                    {
                        ReplicationProgressBuilder.ProgressMessage progress =
                            progressBuilder.GetProgress(replicationNotifier.GetReplicationStatus());

                        ResetCursorPosition(linesWritten);
                        cmdNotifier.NotifyMessageWrite(progress.Message);

                        if (waiterThreadToUpdateUI.Exception != null)
                            throw waiterThreadToUpdateUI.Exception;
                    },
                    () =>
                    {
                        ReplicationProgressBuilder.ProgressMessage progress =
                            progressBuilder.GetProgress(replicationNotifier.GetReplicationStatus());

                        if (string.IsNullOrEmpty(progress.Message))
                            return;

                        ResetCursorPosition(linesWritten);
                        cmdNotifier.NotifyMessageWrite(progress.Message);
                        linesWritten = progress.LineCount;
                    });
            }

            /// <summary>
            /// Moves the cursor up linesWritten lines so the next message overwrites the previous
            /// one. Windows uses SetCursorPosition. Elsewhere the ANSI cursor-up sequence is
            /// written, so 3 lines give ESC[3A.
            /// </summary>
            static void ResetCursorPosition(int linesWritten)
            {
                if (linesWritten == 0)
                    return;

                if (PlatformIdentifier.IsWindows())
                    Console.SetCursorPosition(0, Console.CursorTop - linesWritten);
                else
                    Console.Write("\x1b[{0}A", linesWritten);
            }

            /// <summary>
            /// Prints outgoing and then incoming changesets, three lines each: the GUID, then the
            /// timestamp, owner and changeset id with the last two right-aligned to width 8, then
            /// the comment.
            /// </summary>
            static void PrintReplicaPreview(PendingChangesets pendingCsets, ICmdNotifier notifier)
            {
                notifier.NotifyMessage("\nOutgoing changes");
                notifier.NotifyMessage("----------------\n");
                foreach (ChangesetInfo csetInfo in pendingCsets.Outgoing)
                {
                    notifier.NotifyMessage(csetInfo.GUID.ToString());
                    notifier.NotifyMessage(string.Format("{0} {1, 8} {2, 8}",
                        csetInfo.LocalTimeStamp, csetInfo.Owner.Data, csetInfo.ChangesetId));
                    notifier.NotifyMessage(csetInfo.Comment);
                }

                notifier.NotifyMessage("\nIncoming changes");
                notifier.NotifyMessage("----------------\n");
                foreach (ChangesetInfo csetInfo in pendingCsets.Incoming)
                {
                    notifier.NotifyMessage(csetInfo.GUID.ToString());
                    notifier.NotifyMessage(string.Format("{0} {1, 8} {2, 8}",
                        csetInfo.LocalTimeStamp, csetInfo.Owner.Data, csetInfo.ChangesetId));
                    notifier.NotifyMessage(csetInfo.Comment);
                }
            }

            /// <summary>
            /// Prints nothing when Info is null. Otherwise it prints one line per counter, then one
            /// line per created branch, then any server messages; null collections are skipped.
            /// </summary>
            internal static void PrintReplicaStatus(ReplicationStatus status, ICmdNotifier notifier)
            {
                if (status.Info == null)
                    return;

                notifier.NotifyMessage(string.Format("Items {0}", status.Info.CreatedItems));
                notifier.NotifyMessage(string.Format("Revs {0}", status.Info.CreatedRevs));
                notifier.NotifyMessage(string.Format("ACLs {0}", status.Info.CreatedACLs));
                notifier.NotifyMessage(string.Format("Changesets {0}", status.Info.CreatedChangesets));
                notifier.NotifyMessage(string.Format("Labels {0}", status.Info.CreatedLabels));
                notifier.NotifyMessage(string.Format("Applied labels {0}", status.Info.CreatedLabelReals));
                notifier.NotifyMessage(string.Format("Links {0}", status.Info.CreatedLinks));
                notifier.NotifyMessage(string.Format("Applied links {0}", status.Info.CreatedLinkReals));
                notifier.NotifyMessage(string.Format("Attributes {0}", status.Info.CreatedAttributes));
                notifier.NotifyMessage(string.Format("Applied attributes {0}", status.Info.CreatedAttributeReals));
                notifier.NotifyMessage(string.Format("Reviews {0}", status.Info.CreatedReviews));
                notifier.NotifyMessage(string.Format("Review comments {0}", status.Info.CreatedReviewComments));

                if (status.Info.CreatedBranches != null)
                {
                    foreach (BranchInfo branch in ((IEnumerable)status.Info.CreatedBranches))
                        notifier.NotifyMessage(string.Format("Branch {0}", branch.Name));
                }

                if (status.Info.Messages != null)
                {
                    foreach (PlasticMessage message in (IEnumerable)status.Info.Messages)
                        notifier.NotifyMessage(message.Message);
                }
            }
        }

        /// <summary>
        /// Helpers for Clone that resolve and check the destination repository and turn clone
        /// options into replication options.
        /// </summary>
        static class CloneOps
        {
            internal static RepositorySpec GetCloneDestinationRepositorySpec(
                SpecGenerator specGen, string srcRepName, string dstSpec, IUnityOrgResolver unityOrgResolver)
            {
                if (string.IsNullOrEmpty(dstSpec))
                {
                    return RepositorySpec.BuildFromNameAndResolvedServer(srcRepName,
                        ClientConfig.Get().GetDefaultServer());
                }

                RepositoryServerSpec repServerSpec =
                    specGen.GenRepositoryServerSpec(true, dstSpec, unityOrgResolver);

                if (repServerSpec != null)
                    return RepositorySpec.BuildFromNameAndResolvedServer(srcRepName, repServerSpec.Server);

                RepositorySpec repSpec =
                    specGen.GenRepositorySpec(false, dstSpec, unityOrgResolver);

                if (repSpec == null || !IsValidRepositoryName(repSpec.Name))
                    return null;

                return repSpec;
            }

            /// <summary>
            /// Existence is checked by name on the spec's server. The returned info then has its
            /// resolved server pinned to that spec's server.
            /// </summary>
            internal static bool RepositoryExists(
                RepositorySpec repSpec, out RepositoryInfo repInfo)
            {
                IRepositoryHandler repHandler = CmConnection.Get().
                    GetRepositoryHandler(repSpec.Server);

                if (!repHandler.CheckRepositoryExists(repSpec.Name))
                {
                    repInfo = null;
                    return false;
                }

                repInfo = repHandler.GetRepositoryInfo(repSpec.Name);
                repInfo.SetExplicitResolvedServer(repSpec.Server);
                return true;
            }

            /// <summary>
            /// The repository counts as empty when the query for changesets with id below 100
            /// returns exactly one row, for example a repository holding only its first changeset.
            /// None, or two or more, counts as not empty.
            /// </summary>
            internal static bool IsRepositoryEmpty(
                ICmdNotifier notifier, RepositoryInfo repInfo)
            {
                FindQueryCmdImpl findQueryCmd = new FindQueryCmdImpl(null, notifier, null);
                QueryResult result = findQueryCmd.FindQuery(
                    repInfo, "find changesets where changesetid < 100", null);

                return result.Result[0].Count == 1;
            }

            internal static RepositoryInfo CreateRepository(
                ICmdNotifier notifier, RepositorySpec repSpec)
            {
                RepositoryCmdImpl createRepoCmd = new RepositoryCmdImpl(notifier);
                return createRepoCmd.CreateRepository(repSpec, RepositoryType.VCS);
            }

            /// <summary>
            /// A package path gives Push, which exports to the file; otherwise Pull brings the
            /// source into the destination. The source branch is always "br:/main@" plus the
            /// source's display string. FetchOptions is FetchAcls alone, so IsHydrate is false and
            /// no changeset source is tried.
            /// </summary>
            internal static ReplicationOptions CloneToReplicationOptions(
                CloneOptions cloneOptions,
                RepositorySpec srcRepSpec,
                RepositorySpec dstRepSpec)
            {
                ReplicationOptions options = new ReplicationOptions();

                options.Operation = cloneOptions.PackagePath != null ? Operation.Push : Operation.Pull;
                options.IsClone = true;
                options.SourceBranch = "br:/main@" + srcRepSpec.ToDisplayString();
                options.DestinationRepository = dstRepSpec == null ? null : dstRepSpec.ToDisplayString();
                options.PackagePath = cloneOptions.PackagePath;
                options.TranslationMode = cloneOptions.TranslationMode;
                options.TranslationTable = cloneOptions.TranslationTable;
                options.FetchOptions = FetchOptions.FetchAcls;
                options.AuthMode = cloneOptions.AuthMode;
                options.AuthData = cloneOptions.AuthData;
                options.AuthFile = cloneOptions.AuthFile;
                options.User = cloneOptions.User;
                options.Password = cloneOptions.Password;
                return options;
            }

            /// <summary>
            /// A name is valid when it passes the field-size check with limit 100 and the
            /// repository-name rules. Any exception from either check yields false.
            /// </summary>
            static bool IsValidRepositoryName(string repName)
            {
                try
                {
                    ArgumentsCheck.CheckFieldSize(
                        repName, LocalizedField.GetRepNameField(), 100);
                    ArgumentsCheck.CheckRepositoryName(repName, LocalizedField.GetRepNameField());
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Logger named "Replication"; it records which stored profile is used for a remote server.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
