/*
 * Holds per-call client data (credentials, organization, security mode, transaction, client
 * version, machine name and an optional import author) and exposes it through static helpers.
 * Current acts on the single current context kept by CurrentThreadCC; its getters mostly return
 * defaults when none is set, while several setters dereference it directly and need a context
 * created first through SetNewCallContext, SetCredentials, SetNewEmptyCallContext or Set.
 * ForTransport supplies values for sending, and SetFromNetwork loads them on the receiving side.
 * Testing builds and inspects contexts directly. The constructor is private, so instances come
 * only from these helpers and Create.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common
{
    /// <summary>
    /// Used to store client context values (i.e., user credentials, transaction id, organization).
    /// </summary>
    public class CmCallContext
    {
        public enum SecurityContext
        {
            ctxNormal,
            ctxGetInfoSetPermission,
            ctxImport,
        }
        
        /// <summary>
        /// Client is always responsible for setting the call context.
        /// </summary>
        public static class Current
        {
            public static bool IsInitialized()
            {
                return CurrentThreadCC.Get() != null;
            }

            public static bool IsInitializedWithOrganization()
            {
				return CurrentThreadCC.Get() != null && !string.IsNullOrEmpty(CurrentThreadCC.Get().mOrganization);
            }

            /// <summary>
            /// Returns 0 without a context, the same value a fresh context holds.
            /// </summary>
            public static short GetFullVersion()
            {
                if (Get() == null)
                    return 0;

                return Get().mFullVersion;
            }

            /// <summary>
            /// True only when a context, its credentials and the credentials' user are all present.
            /// </summary>
            public static bool IsInitializedWithUser()
            {
                if (CurrentThreadCC.Get() == null
                    || CurrentThreadCC.Get().mUserCredentials == null
                    || CurrentThreadCC.Get().mUserCredentials.User == null)
                {
                    return false;
                }

                return true;
            }

			/// <summary>
			/// Without a context the implicit transaction id is reported, matching what a fresh
			/// context starts with.
			/// </summary>
			public static Guid GetCurrentTransaction()
			{
				if (Get() == null)
					return Constants.IMPLICIT_TRANSACTION;

				return Get().mCurrentTransaction;
			}

			public static Credentials GetCredentials()
			{
                if (Get() == null)
                    return null;

				return Get().mUserCredentials;
			}

			public static SEID GetUser()
			{
                if (Get() == null)
                    return null;

                if (Get().mUserCredentials == null)
                {
                    return null;
                }

                return Get().mUserCredentials.User;
			}

			/// <summary>
			/// Resolves the author in three steps: the cached author SEID first, then one built
			/// from the import author name and cached on the context, and otherwise the calling
			/// user. After SetAuthor with a name, the first call builds the SEID and later calls
			/// return that same instance.
			/// </summary>
			public static SEID GetAuthor()
			{
                if (Get() == null)
                    return null;

				if (Get().mImportAuthorSeid != null)
					return Get().mImportAuthorSeid;

				if (Get().mImportAuthor == null)
					return GetUser();

				Get().mImportAuthorSeid = new SEID(Get().mImportAuthor, false);
				return Get().mImportAuthorSeid;
			}

			public static void SetAuthor(string author)
			{
                if (Get() == null)
                    return;

				Get().mImportAuthor = author;
			}

			public static void CleanAuthor()
			{
                if (Get() == null)
                    return;

				Get().mImportAuthor = null;
			}

			public static string GetMachineName()
			{
                if (Get() == null)
                    return string.Empty;

				return Get().mMachineName;
			}

			/// <summary>
			/// Needs a current context: unlike the getters there is no null check, so a missing
			/// context throws.
			/// </summary>
			public static void SetNormalCtx()
			{
				Get().mSecurityCtx = SecurityContext.ctxNormal;
			}

			public static string GetOrganization()
			{
                if (Get() == null)
                    return null;

				return Get().mOrganization;
			}

			public static string GetVersion()
			{
                if (Get() == null)
                    return string.Empty;

				return Get().mVersion;
			}

			public static void SetFullVersion(short fullVersion)
			{
				Get().mFullVersion = fullVersion;
			}

			public static CmCallContext Get()
            {
				return CurrentThreadCC.Get();
            }

			public static bool IsGetInfoSetPermCtx()
			{
				if (!IsInitialized())
					return false;

				return Get().mSecurityCtx == SecurityContext.ctxGetInfoSetPermission;
			}

			public static bool IsImportCtx()
			{
				if (!IsInitialized())
					return false;

				return Get().mSecurityCtx == SecurityContext.ctxImport;
			}

			/// <remarks>
			/// ONLY FOR TESTING
			/// </remarks>
			public static void SetIsImportCtxForTesting()
			{
				Get().mSecurityCtx = SecurityContext.ctxImport;
			}

			public static void SetGetInfoSetPermissionCtx()
			{
				Get().mSecurityCtx = SecurityContext.ctxGetInfoSetPermission;
			}

			public static void SetNewCallContext(string organization, Credentials credentials)
			{
				SetNewCallContext(organization, credentials, null);
			}

			/// <summary>
			/// Starts a fresh context and replaces any previous one. An author counts as an import
			/// author only when given and different from the credentials' user, so passing the
			/// caller's own SEID yields the normal mode with no import author. The credentials are
			/// then applied through SetCredentials, which finds the new context and only fills in
			/// its credentials.
			/// </summary>
			public static void SetNewCallContext(
				string organization, Credentials credentials, SEID author)
			{

				// credentials is dereferenced only when an author is supplied, because the &&
				// short-circuits.
				bool bIsImportCtx = author != null
					&& author.Equals(credentials.User) == false;

				CmCallContext ctx = new CmCallContext();

				ctx.mOrganization = organization;
				ctx.mSecurityCtx = bIsImportCtx ? SecurityContext.ctxImport : SecurityContext.ctxNormal;
				ctx.mImportAuthorSeid = bIsImportCtx ? author : null;

				Set(ctx);
				SetCredentials(credentials);
			}

			/// <summary>
			/// Creates a context when none exists and stamps it with the assembly-derived version;
			/// otherwise updates the existing one in place. Set is called only when a context was
			/// created or the credentials changed.
			/// </summary>
			public static void SetCredentials(Credentials auth)
			{
				CmCallContext ctx = CurrentThreadCC.Get();

				bool bCallSetContext = false;

				if (ctx == null)
				{
					ctx = new CmCallContext();
					ctx.mVersion = GetCommonTypesVersion();
					bCallSetContext = true;
				}

				if (NeedsToUpdateCredentials(ctx.mUserCredentials, auth))
				{
					ctx.mUserCredentials = auth;
					bCallSetContext = true;
				}

				if (bCallSetContext)
					Set(ctx);
			}

            public static void Set(CmCallContext context)
            {
				CurrentThreadCC.Set(context);
            }

			public static void CleanCurrentTransaction()
			{
				Get().mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
			}

			/// <summary>
			/// Skips the comparison in SetCredentials when a context exists, so even null or
			/// identical credentials overwrite the stored ones.
			/// </summary>
			public static void ForceSetCredentials(Credentials auth)
			{
                if (Get() == null)
                {
                    SetCredentials(auth);
                }
                else
                {
                    Get().mUserCredentials = auth;
                }
			}

			/// <summary>
			/// Shallow copy: the clone shares the credentials and SEID objects with the source. A
			/// null source throws, so callers need a current context or a non-null original.
			/// </summary>
			private static CmCallContext Clone(CmCallContext ctx)
			{
				CmCallContext clonedCtx = new CmCallContext();
				clonedCtx.mSecurityCtx = ctx.mSecurityCtx;
				clonedCtx.mUserCredentials = ctx.mUserCredentials;
				clonedCtx.mMachineName = ctx.mMachineName;
				clonedCtx.mCurrentTransaction = ctx.mCurrentTransaction;
				clonedCtx.mVersion = ctx.mVersion;
				clonedCtx.mFullVersion = ctx.mFullVersion;
				clonedCtx.mOrganization = ctx.mOrganization;
				clonedCtx.mImportAuthor = ctx.mImportAuthor;
				clonedCtx.mImportAuthorSeid = ctx.mImportAuthorSeid;

				return clonedCtx;
			}

			public static void CloneAndSetCallContext(string organization)
			{
				CmCallContext ctx = Clone(CurrentThreadCC.Get());

				ctx.mOrganization = organization;

				Set(ctx);
			}

			/// <summary>
			/// The first rule wins over the second, so a context with no user takes even null
			/// credentials. Otherwise the update happens when the user differs, password included,
			/// or when the working mode differs.
			/// </summary>
			static bool NeedsToUpdateCredentials(Credentials ccAuth, Credentials auth)
			{
				// If there are no credentials, set the new received ones.
				if (ccAuth == null || ccAuth.User == null)
					return true;

				// If the new credentials are null, don't do anything
				if (auth == null)
					return false;

				return !ccAuth.User.EqualsWithPassword(auth.User)
                    || (ccAuth.Mode != auth.Mode);
			}

			/// <summary>
			/// Like SetNormalCtx, this needs a current context.
			/// </summary>
			public static void SetCurrentTransaction(Guid g)
			{
				Get().mCurrentTransaction = g;
			}

			/// <summary>
			/// Works without a context, unlike CleanCurrentTransaction; Set receives the same
			/// object it already holds.
			/// </summary>
			public static void CleanTransactionData()
			{
				CmCallContext ctx = Get();

				if (ctx == null)
				    return;

				ctx.mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
				Set(ctx);
			}

            public static void SetOrganization(string organization)
            {
                if (Get() == null)
                    return;

                Get().mOrganization = organization;
            }

            public static void SetNewEmptyCallContext(string organization)
            {
                CmCallContext ctx = new CmCallContext();
                ctx.mVersion = CmCallContext.GetCommonTypesVersion();

                ctx.mOrganization = organization;

                Set(ctx);
            }

			/// <summary>
			/// SetCredentials runs first because it creates a context when none exists, and every
			/// following Get() dereference relies on that. The cached import author SEID is dropped
			/// only when the incoming name differs, so GetAuthor rebuilds it lazily; an unchanged
			/// name keeps the cache.
			/// </summary>
			public static void SetFromNetwork(
				Credentials credentials,
				string organization,
				SecurityContext ctx,
				string version,
				string machineName,
				Guid currentTransaction,
				short fullVersion,
				string importAuthor)
			{
				SetCredentials(credentials);
				SetOrganization(organization);
				Get().mSecurityCtx = ctx;
				Get().mVersion = version;
				Get().mMachineName = machineName;
				Get().mCurrentTransaction = currentTransaction;
				Get().mFullVersion = fullVersion;

				if (Get().mImportAuthor != importAuthor)
				{
					Get().mImportAuthorSeid = null;
					Get().mImportAuthor = importAuthor;
				}
			}

            /// <summary>
            /// After this the Current getters fall back to their no-context defaults until a new
            /// context is set.
            /// </summary>
            public static void Clean()
            {
                CurrentThreadCC.Set(null);
            }

		    /// <summary>
		    /// Starts from the given context rather than the current one, replaces organization and
		    /// credentials, and makes the result current; original itself is left unchanged.
		    /// </summary>
		    public static void SetClonedCallContext(
		        CmCallContext original,
		        string organization,
		        Credentials creds)
		    {
		        var cloned = Clone(original);

		        cloned.mOrganization = organization;
		        cloned.mUserCredentials = creds;

		        Set(cloned);
		    }

			public static CmCallContext Clone()
			{
				return Clone(CurrentThreadCC.Get());
			}
		}

	    /// <remarks>
	    /// -ONLY FOR TESTING USE-
	    /// </remarks>
	    public static class Testing
	    {
		    /// <summary>
		    /// Unlike Create, the version is taken as given rather than derived from the assembly,
		    /// and organization and import author keep their defaults.
		    /// </summary>
		    public static CmCallContext Create(
			    Guid trId,
			    string machineName,
			    SecurityContext securityCtx,
			    Credentials credentials,
			    string version)
		    {
			    CmCallContext ctx = new CmCallContext();

			    ctx.mCurrentTransaction = trId;
			    ctx.mMachineName = machineName;
			    ctx.mSecurityCtx = securityCtx;
			    ctx.mUserCredentials = credentials;
				ctx.mVersion = version;

			    return ctx;
		    }

		    public static CmCallContext CreateEmpty()
		    {
				return new CmCallContext();
		    }

		    public static SEID GetUser(CmCallContext ctx)
		    {
                if (ctx.mUserCredentials == null)
                {
                    return null;
                }

                return ctx.mUserCredentials.User;
		    }

		    public static Credentials GetCredentials(CmCallContext ctx)
		    {
				return ctx.mUserCredentials;
		    }

		    public static string GetMachineName(CmCallContext ctx)
		    {
				return ctx.mMachineName;
		    }

		    public static SecurityContext GetSecurityContext(CmCallContext ctx)
		    {
			    return ctx.mSecurityCtx;
		    }

		    public static Guid GetCurrentTransaction(CmCallContext ctx)
		    {
			    return ctx.mCurrentTransaction;
		    }

			public static string GetVersion(CmCallContext ctx)
			{
				return ctx.mVersion;
			}

		    /// <summary>
		    /// Replaces any current context with one for the given user and mode, an empty machine
		    /// name and the assembly-derived version.
		    /// </summary>
		    public static void SetCallContextForTesting(
			    SEID seid, SEIDWorkingMode mode, string organization)
		    {
			    CmCallContext ctx = new CmCallContext();
			    ctx.mVersion = GetCommonTypesVersion();

			    ctx.mUserCredentials = new Credentials(seid, mode);
			    ctx.mMachineName = string.Empty;
			    ctx.mOrganization = organization;

			    Current.Set(ctx);
		    }
		}

		/// <remarks>
		/// All members for network transport
		/// </remarks>
		public static class ForTransport
		{
			/// <summary>
			/// Without a context the normal mode is sent.
			/// </summary>
			public static SecurityContext GetSecurityContext()
			{
                if (Current.Get() == null)
                    return SecurityContext.ctxNormal;

				return Current.Get().mSecurityCtx;
			}

			public static string GetImportAuthor()
			{
                if (Current.Get() == null)
                    return null;

				return Current.Get().mImportAuthor;
			}
		}

        private Credentials mUserCredentials = null;
		private string mOrganization = null;
		/// <summary>
		/// Read once at construction; SetFromNetwork overwrites it with the value received.
		/// </summary>
		private string mMachineName = CmEnvironment.MachineName;
		private SecurityContext mSecurityCtx = SecurityContext.ctxNormal;
		private string mImportAuthor = null;
		private Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
		// Client version is axis common version.Ex. 2.2.0.x
		private string mVersion = string.Empty;
		// Client version Ex. 2.2.0.67
		private short mFullVersion = 0;

		/// <summary>
		/// Cache of the SEID built from mImportAuthor, or the author SEID given to
		/// SetNewCallContext; GetAuthor returns it before looking at mImportAuthor.
		/// </summary>
		SEID mImportAuthorSeid;

		private CmCallContext()
		{
		}

        public static CmCallContext Create()
		{
			CmCallContext ctx = new CmCallContext();
	        ctx.mVersion = GetCommonTypesVersion();
			return ctx;
		}

        // Only the assembly Build number is used to track the version
        // (major and minor are always set to 5.4).
        public static string GetCommonTypesVersion()
        {
            Version assemblyVersion = typeof(CmCallContext).Assembly.GetName().Version;
            Version clientVersion = new Version(
                5,
                4,
                assemblyVersion.Build,
                0);

            return clientVersion.ToString();
        }
    }
}
