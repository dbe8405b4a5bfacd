/*
 * Turns the xlink command line into an XlinkUserOptions object, or returns null when the arguments
 * don't form a usable command so that the caller can print the usage text. GetUserOptions first
 * picks one action from the flags. It then reads positional arguments in a fixed order: the xlink
 * path; for Create, the root path and the target; for Edit, one or two values; and finally every
 * remaining argument as an expansion rule. Successive ReadArgument calls return successive
 * positional arguments, so the order of these reads defines the syntax of the command.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;

namespace Codice.Client.Cm.Commands.Parameters
{
    class XlinkParameters
    {
        internal XlinkUserOptions GetUserOptions(CommandLineArguments cla)
        {
            XlinkUserOptions options = new XlinkUserOptions();

            // action to perform

            options.Action = GetActionToPerfom(cla);

            // Invalid comes from combining two action flags, for example "-e -s".
            if (options.Action == XlinkAction.Invalid)
                return null;

            options.Path = cla.ReadArgument();

            if (string.IsNullOrEmpty(options.Path))
                return null;

            // Show needs only the path, so any further arguments are never read, not even as
            // rules.
            if (options.Action == XlinkAction.Show)
                return options;

            if (options.Action == XlinkAction.Create)
            {
                // if it is a creation... get the rest of required parameters...

                options.RootPath = cla.ReadArgument();

                options.BranchOrCsetOrLabel = cla.ReadArgument();

                // The writable and relative flags are read only for Create and Edit, so Show,
                // AddRules and DeleteRules ignore them.
                FillFlagsUserOptions(cla, options);

                if (AreAnyMandatoryParametersEmpty(options))
                    return null;
            }

            if (options.Action == XlinkAction.Edit)
            {
                if (!ProcessEditParameters(cla, options))
                    return null;
            }

            // get the rules if there is any

            options.Rules = new List<string>();
            string rule;
            // Whatever positional arguments remain become rules, for every action except Show. For
            // example, "path / br:/main r1 r2" for Create gives root "/", target "br:/main" and
            // the rules r1 and r2.
            while ((rule = cla.ReadArgument()) != null)
                options.Rules.Add(rule);
                   
            if (options.Rules.Count > 0)
                return options;

            // Rules is left null rather than empty when no rule was given.
            options.Rules = null;

            // Adding or deleting rules makes no sense without at least one rule, so these two
            // actions fail here, while Create and Edit succeed without rules.
            if (options.Action == XlinkAction.AddRules ||
                options.Action == XlinkAction.DeleteRules)
                return null;

            // no rules to process or action not specified
            return options;

        }

        void FillFlagsUserOptions(CommandLineArguments cla, XlinkUserOptions options)
        {
            options.bWritable =
                cla["-w"] != null || cla["--writable"] != null;

            options.bRelativeRepository =
                cla["--relativerepository"] != null ||
                cla["-rr"] != null;

            options.bRelativeServer =
                cla["--relativeserver"] != null || cla["-rs"] != null;
        }

        bool HasBeenAnyFlagSpecified(XlinkUserOptions options)
        {
            return (options.bWritable || options.bRelativeRepository ||
                options.bRelativeServer);
        }

        /// <summary>
        /// Create is the default when no action flag is present. Each later flag is accepted only
        /// while the action is still Create, so any two of edit, show, addrules and deleterules
        /// together give Invalid; for example, "-e -ar" sets Edit, and the addrules check then
        /// fails.
        /// </summary>
        XlinkAction GetActionToPerfom(CommandLineArguments cla)
        {
            XlinkAction action = XlinkAction.Create;

            if (cla["-e"] != null || cla["--edit"] != null)
                action = XlinkAction.Edit;

            if (cla["-s"] != null || cla["--show"] != null)
            {
                if (action != XlinkAction.Create)
                    return XlinkAction.Invalid;

                action = XlinkAction.Show;
            }

            if (cla["-ar"] != null || cla["--addrules"] != null)
            {
                if (action != XlinkAction.Create)
                    return XlinkAction.Invalid;

                action = XlinkAction.AddRules;
            }

            if (cla["-dr"] != null || cla["--deleterules"] != null)
            {
                if (action != XlinkAction.Create)
                    return XlinkAction.Invalid;

                action = XlinkAction.DeleteRules;
            }

            return action;
        }

        /// <summary>
        /// Edit accepts one or two values. With one value and no flags, the action becomes
        /// CsetEdit, which changes only the target; for example, "-e path cs:5" stores "cs:5". With
        /// two values, as in "-e path / br:/main", both root and target are replaced. One value
        /// plus a flag leaves the target null and fails the mandatory check.
        /// </summary>
        bool ProcessEditParameters(CommandLineArguments cla, XlinkUserOptions options)
        {
            // Flags must be filled before reading the values, because HasBeenAnyFlagSpecified
            // decides between CsetEdit and a full edit.
            FillFlagsUserOptions(cla, options);

            string firstParam = cla.ReadArgument();

            if (firstParam == null)
                return false;

            string secondParam = cla.ReadArgument();

            if (secondParam == null &&
                !HasBeenAnyFlagSpecified(options))
            {
                options.Action = XlinkAction.CsetEdit;
                options.BranchOrCsetOrLabel = firstParam;
                return true;
            }

            options.RootPath = firstParam;
            options.BranchOrCsetOrLabel = secondParam; // can be null

            // editing the whole xlink requires the new branch or cset
            return !AreAnyMandatoryParametersEmpty(options);
        }

        /// <summary>
        /// An empty string counts as missing, the same as null.
        /// </summary>
        bool AreAnyMandatoryParametersEmpty(XlinkUserOptions options)
        {
            return string.IsNullOrEmpty(options.RootPath) ||
                    string.IsNullOrEmpty(options.BranchOrCsetOrLabel);
        }
    }
}
