/*
 * Translates between Permissions flag values and their command-line names, localized descriptions
 * and the kinds of object each one can be set on. All of this comes from the single static
 * PermissionNames table. Every public lookup walks that table in declaration order, so the table
 * order is also the order of every list or text these methods return. Each walk skips the purge
 * row whenever the client configuration reports purge as disabled, which hides purge from name
 * lookups, listings and applicability checks alike. The "all" row carries ALL_PERMISSIONS and no
 * type list, and the listing and applicability methods skip it explicitly.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ClientPermissions
    {
        /// <summary>
        /// One row of the permission table: the flag, the name users type and see, a description,
        /// and the object types the flag applies to, where null means any type. The constructor
        /// stores the given array reference as is, so the row shares that array with whoever built
        /// it.
        /// </summary>
        public class PermissionName
        {
            public PermissionName(Permissions permission, string name,
                string description, Type[] objects)
            {
                Permission = permission;
                Name = name;
                Description = description;
                ApplicableObjects = objects;
            }
            public Permissions Permission;
            public string      Name;
            public string      Description;
            public Type[]      ApplicableObjects;
        }

        /// <summary>
        /// Finds the first row whose flag equals the argument exactly and returns its name. A
        /// combined mask such as view|read matches no single row and yields null, as does purge
        /// while purge is disabled; ALL_PERMISSIONS yields "all". Here the purge setting is read on
        /// every iteration, because the configuration test comes first in the condition.
        /// </summary>
        public static string GetPermissionName(Permissions permission)
        {
            foreach (PermissionName unit in PermissionNames)
            {
                if (!Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled() &&
                    unit.Permission == Permissions.purge)
                {
                    continue;
                }

                if (unit.Permission == permission)
                {
                    return unit.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetPermissionName but returns the description, which was localized once
        /// when the table was built. It returns null when no row has exactly this flag, or when the
        /// row is purge and purge is disabled.
        /// </summary>
        public static string GetPermissionDescription(Permissions permission)
        {
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                if (unit.Permission == permission)
                {
                    return unit.Description;
                }
            }

            return null;
        }

        /// <summary>
        /// Reverse lookup from a user-typed name. The string comparison is ordinal and
        /// case-sensitive, so "View" fails and only "view" succeeds; the top-level branch row is
        /// named "mktop-levelbranch", with a hyphen. On failure the out value stays NO_PERMISSIONS
        /// and false is returned. "all" succeeds with ALL_PERMISSIONS, and "purge" fails while
        /// purge is disabled.
        /// </summary>
        public static bool GetPermissionFromName(
            string permissionName, out Permissions permission)
        {
            permission = Permissions.NO_PERMISSIONS;
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                if (unit.Name == permissionName)
                {
                    permission = unit.Permission;
                    return true;
                }
            }

            return false;
        }

        public static List<string> GetPermissionNames(Permissions permissions)
        {
            List<string> result = new List<string>();
            // A mask exactly equal to ALL_PERMISSIONS is reported as the single name "all" rather
            // than expanded into every individual name.
            if (permissions == Permissions.ALL_PERMISSIONS)
            {
                result.Add("all");
                return result;
            }

            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                // A row is included only when every bit of its flag is set in the mask, so
                // view|read gives ["view", "read"] in table order. The "all" row passes this test
                // only when the mask holds every bit of ALL_PERMISSIONS.
                if ((unit.Permission & permissions) == unit.Permission)
                {
                    result.Add(unit.Name);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one printable row per table entry except "all" and a disabled purge. For each row
        /// it records separately whether the flag is fully covered by the granted mask and by the
        /// denied mask. The two flags are independent, so a row can be both granted and denied, or
        /// neither. The list length depends only on the table and the purge setting, never on the
        /// masks.
        /// </summary>
        public static List<PrintablePermission> GetPrintablePermissionList(
            Permissions granted, Permissions denied)
        {
            List<PrintablePermission> result =
                new List<PrintablePermission>();
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                // The aggregate entry is left out so the printout lists only individual
                // permissions.
                if (unit.Name == "all")
                {
                    continue;
                }

                bool present = false;
                bool isDenied = false;

                // This is full containment, not overlap: a row counts as granted only when all of
                // its bits are in granted, and the same rule applies to denied below.
                if ((unit.Permission & granted) == unit.Permission)
                {
                    present = true;
                }

                if ((unit.Permission & denied) == unit.Permission)
                {
                    isDenied = true;
                }

                result.Add(new PrintablePermission(unit.Name, present, isDenied));
            }

            return result;
        }

        /// <summary>
        /// Returns every visible name, "all" included, each followed by a newline, so the text
        /// always ends with a trailing "\n".
        /// </summary>
        public static string GetAllPermissionNames()
        {
            StringBuilder sb = new StringBuilder();
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                sb.Append(unit.Name);
                sb.Append("\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists, in table order, the individual flags that can be set on the given object, judged
        /// by the object's runtime type against each row's type list. The "all" row is skipped
        /// because its null type list would otherwise match everything. For a RepositoryInfo object
        /// the list includes configlocks and rmrepository but not mkrepository or purge, whose type
        /// lists name only RepositoryServerInfo.
        /// </summary>
        public static List<Permissions> GetApplicablePermissionsList(ObjectInfo obj)
        {
            List<Permissions> result =
                new List<Permissions>();
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                if (unit.Name == "all")
                {
                    continue;
                }

                if (ApplicablePermission(obj, unit.ApplicableObjects))
                    result.Add(unit.Permission);
            }

            return result;
        }

        /// <summary>
        /// Same test as GetApplicablePermissionsList, but ORs the matching flags into one mask
        /// starting from NO_PERMISSIONS. An object whose type matches no row gets NO_PERMISSIONS
        /// back.
        /// </summary>
        public static Permissions GetApplicablePermissions(ObjectInfo obj)
        {
            Permissions result = Permissions.NO_PERMISSIONS;
            foreach (PermissionName unit in PermissionNames)
            {
                if (unit.Permission == Permissions.purge &&
                    !Codice.Client.Common.ClientConfig.Get().IsPurgeEnabled())
                {
                    continue;
                }

                if (unit.Name == "all")
                {
                    continue;
                }

                if (ApplicablePermission(obj, unit.ApplicableObjects))
                    result |= unit.Permission;
            }

            return result;
        }

        /// <summary>
        /// A null type list means the row applies to any object. Otherwise the row applies when a
        /// listed type is the object's runtime type or one of its base types or interfaces, since
        /// IsAssignableFrom accepts subclasses. The loop calls obj.GetType(), so a null object
        /// throws NullReferenceException whenever the list is non-empty.
        /// </summary>
        static bool ApplicablePermission(ObjectInfo obj, Type[] types)
        {
            if (types == null)
                return true;

            foreach (Type type in types)
                if (type.IsAssignableFrom(obj.GetType()))
                    return true;

            return false;
        }

        /// <summary>
        /// Result row of GetPrintablePermissionList: a permission's name plus its granted and
        /// denied flags, which are computed independently.
        /// </summary>
        public class PrintablePermission
        {
            public string PermissionName;
            public bool Granted;
            public bool Denied;

            public PrintablePermission(
                string name, bool granted, bool denied)
            {
                this.PermissionName = name;
                Granted = granted;
                Denied = denied;
            }
        }

        /// <summary>
        /// Every lookup above reads this table, and its order is the output order. Descriptions are
        /// fetched from BaseCommandsLocalization once, during static initialization of the class,
        /// so a later change of localization does not reach them. Each row's type list decides
        /// which objects GetApplicablePermissions offers that flag for. The purge filter works by
        /// matching Permissions.purge, so it hides whichever row carries that flag.
        /// </summary>
        static readonly PermissionName[] PermissionNames = new PermissionName[]
        {
            new PermissionName(
                Permissions.configlocks,
                "configlocks",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Configlocks),
                new Type[] { typeof(RepositoryServerInfo), typeof(RepositoryInfo)}),

            new PermissionName(
                Permissions.chgperm,
                "chgperm",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Chgperm),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                    typeof(RepositoryInfo),
                    typeof(RepObjectInfo),
                }),

            new PermissionName(
                Permissions.chgowner,
                "chgowner",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Chgowner),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                    typeof(RepositoryInfo),
                    typeof(RepObjectInfo),
                }),

            new PermissionName(
                Permissions.view,
                "view",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.View),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                    typeof(RepositoryInfo), typeof(BranchInfo),
                    typeof(MarkerInfo), typeof(AttributeInfo),
                    typeof(LinkInfo), typeof(SecuredPathInfo),
                }),
            new PermissionName(
                Permissions.read,
                "read",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Read),
                new Type[]
                {
                    typeof(RepositoryServerInfo), typeof(RepositoryInfo),
                    typeof(BranchInfo), typeof(MarkerInfo), typeof(AttributeInfo),
                    typeof(LinkInfo), typeof(SecuredPathInfo)
                }),
            new PermissionName(
                Permissions.rename,
                "rename",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rename),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                    typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(MarkerInfo),typeof(AttributeInfo),
                    typeof(LinkInfo),
                }),
            new PermissionName(
                Permissions.changecomment,
                "changecomment",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Changecomment),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                    typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(MarkerInfo),typeof(AttributeInfo),
                    typeof(LinkInfo)
                }),
            new PermissionName(
                Permissions.mkrepository,
                "mkrepository",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mkrepository),
                new Type[]
                {
                    typeof(RepositoryServerInfo)
                }),
            new PermissionName(
                Permissions.rmrepository,
                "rmrepository",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rmrepository),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),
            new PermissionName(
                Permissions.rmchangeset,
                "rmchangeset",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rmchangeset),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),
                }),
            new PermissionName(
                Permissions.rmlabel,
                "rmlabel",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rmlabel),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(MarkerInfo),
                }),
            new PermissionName(
                Permissions.rmtrigger,
                "rmtrigger",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rmtrigger),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(TriggerInfo),
                }),
            new PermissionName(
                Permissions.rmattr,
                "rmattr",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rmattr),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(MarkerInfo),typeof(AttributeInfo),typeof(LinkInfo)
                }),
            new PermissionName(
                Permissions.mkchildbranch,
                "mkchildbranch",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mkchildbranch),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),typeof(MarkerInfo)
                }),
            new PermissionName(
                Permissions.mktoplevelbranch,
                "mktop-levelbranch",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mktoplevelbranch),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),

            new PermissionName(
                Permissions.mklabel,
                "mklabel",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mklabel),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),
            new PermissionName(
                Permissions.mkattr,
                "mkattr",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mkattr),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),
            new PermissionName(
                Permissions.mktrigger,
                "mktrigger",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mktrigger),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),
            new PermissionName(
                Permissions.mergefrom,
                "mergefrom",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Mergefrom),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),typeof(MarkerInfo),
                }),
            new PermissionName(
                Permissions.applylabel,
                "applylabel",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Applylabel),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),typeof(MarkerInfo),
                }),
            new PermissionName(
                Permissions.applyattr,
                "applyattr",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Applyattr),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),typeof(MarkerInfo),typeof(AttributeInfo),
                    typeof(LinkInfo)
                }),
            new PermissionName(
                Permissions.replicateread,
                "replicateread",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Replicateread),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                }),
            new PermissionName(
                Permissions.replicatewrite,
                "replicatewrite",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Replicatewrite),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                }),
            new PermissionName(
                Permissions.add,
                "add",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Add),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(SecuredPathInfo)
                }),
            new PermissionName(
                Permissions.change,
                "change",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Change),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(SecuredPathInfo)
                }),
            new PermissionName(
                Permissions.move,
                "move",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Move),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(SecuredPathInfo)
                }),
            new PermissionName(
                Permissions.rm,
                "rm",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Rm),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),typeof(BranchInfo),
                    typeof(SecuredPathInfo)
                }),
            new PermissionName(
                Permissions.ci,
                "ci",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Ci),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                    typeof(BranchInfo),typeof(SecuredPathInfo)
                }),

            new PermissionName(
                Permissions.advancedquery,
                "advancedquery",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Advancedquery),
                new Type[]
                {
                    typeof(RepositoryServerInfo),typeof(RepositoryInfo),
                }),

            new PermissionName(
                Permissions.purge,
                "purge",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Purge),
                new Type[]
                {
                    typeof(RepositoryServerInfo),
                }),

            new PermissionName(
                Permissions.ALL_PERMISSIONS,
                "all",
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.All),
                null)
        };
    }
}
