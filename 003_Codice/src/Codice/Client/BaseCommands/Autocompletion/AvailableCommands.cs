/*
 * Builds the fixed table of command names, each with an optional short alias, that shell
 * autocompletion matches a typed prefix against. Get creates a fresh list on every call, so a
 * caller that sorts or edits the result affects nothing else. Suggestions are printed in the order
 * of the Add calls.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Autocompletion
{
    static class AvailableCommands
    {
        /// <summary>
        /// The blank-line groups below make no difference to the result, because every entry goes
        /// into one flat list. An entry given only a name gets an empty short name. An empty string
        /// starts with no non-empty prefix, so such an entry can only be suggested by its full
        /// name.
        /// </summary>
        internal static List<CommandDefinition> Get()
        {
            // Each entry is a new CommandDefinition, and nothing here checks for a repeated name
            // or alias, so a duplicate would be suggested twice.
            var commands = new List<CommandDefinition>();

            commands.Add(new CommandDefinition("add"));
            // A two-argument entry can be suggested by its name or its alias, never both, because
            // the alias is tried only when the name does not match. For example, typing "co"
            // yields "co" from the checkout entry, since "checkout" does not start with "co". It
            // is followed by "codereview" and "configure", in table order.
            commands.Add(new CommandDefinition("annotate", "blame"));
            commands.Add(new CommandDefinition("branch"));
            commands.Add(new CommandDefinition("checkin", "ci"));
            commands.Add(new CommandDefinition("checkout", "co"));
            commands.Add(new CommandDefinition("diff"));
            commands.Add(new CommandDefinition("find"));
            commands.Add(new CommandDefinition("help"));
            commands.Add(new CommandDefinition("history", "hist"));
            commands.Add(new CommandDefinition("issuetracker", "it"));
            commands.Add(new CommandDefinition("label", "lb"));
            commands.Add(new CommandDefinition("log"));
            commands.Add(new CommandDefinition("merge"));
            commands.Add(new CommandDefinition("move", "mv"));
            commands.Add(new CommandDefinition("partial"));
            commands.Add(new CommandDefinition("patch"));
            commands.Add(new CommandDefinition("remove", "rm"));
            commands.Add(new CommandDefinition("push"));
            commands.Add(new CommandDefinition("pull"));
            commands.Add(new CommandDefinition("clone"));
            commands.Add(new CommandDefinition("repository", "repo"));
            commands.Add(new CommandDefinition("shelveset"));
            commands.Add(new CommandDefinition("showcommands"));
            commands.Add(new CommandDefinition("status"));
            commands.Add(new CommandDefinition("switch"));
            commands.Add(new CommandDefinition("undochange", "unc"));
            commands.Add(new CommandDefinition("undocheckout", "unco"));
            commands.Add(new CommandDefinition("update", "upd"));
            commands.Add(new CommandDefinition("version"));
            commands.Add(new CommandDefinition("workspace", "wk"));
            commands.Add(new CommandDefinition("xlink"));


            commands.Add(new CommandDefinition("objectspec"));
            commands.Add(new CommandDefinition("changelist", "clist"));
            commands.Add(new CommandDefinition("changeset", "cset"));
            commands.Add(new CommandDefinition("changeworkspace", "cwk"));
            commands.Add(new CommandDefinition("codereview", "cr"));
            commands.Add(new CommandDefinition("getfile", "cat"));
            commands.Add(new CommandDefinition("getstatus"));
            // A name and its alias need not share a first letter. Typing "d" offers "diff", then
            // the alias "dir", then "deactivateuser" and "diffmetrics".
            commands.Add(new CommandDefinition("ls", "dir"));
            commands.Add(new CommandDefinition("attribute", "att"));
            commands.Add(new CommandDefinition("revert"));
            commands.Add(new CommandDefinition("showfindobjects", "sfo"));
            commands.Add(new CommandDefinition("synchronize", "sync"));
            commands.Add(new CommandDefinition("uncounchanged", "unuc"));
            commands.Add(new CommandDefinition("undelete"));
            commands.Add(new CommandDefinition("whoami", "id"));


            commands.Add(new CommandDefinition("activateuser", "au"));
            commands.Add(new CommandDefinition("admin"));
            commands.Add(new CommandDefinition("archive", "arch"));
            commands.Add(new CommandDefinition("changerevisiontype", "crt"));
            commands.Add(new CommandDefinition("checkconnection"));
            commands.Add(new CommandDefinition("checkdatabase", "chkdb"));
            commands.Add(new CommandDefinition("deactivateuser", "du"));
            commands.Add(new CommandDefinition("fast-export", "fe"));
            commands.Add(new CommandDefinition("fast-import", "fi"));
            commands.Add(new CommandDefinition("iostats"));
            commands.Add(new CommandDefinition("licenseinfo", "li"));
            commands.Add(new CommandDefinition("lock"));
            commands.Add(new CommandDefinition("listusers", "lu"));
            commands.Add(new CommandDefinition("passwd"));
            commands.Add(new CommandDefinition("trigger", "tr"));


            commands.Add(new CommandDefinition("configure", "cfg"));


            commands.Add(new CommandDefinition("acl"));
            commands.Add(new CommandDefinition("setowner", "sto"));
            commands.Add(new CommandDefinition("showacl", "sa"));
            commands.Add(new CommandDefinition("showowner", "so"));
            commands.Add(new CommandDefinition("showpermissions", "sp"));


            commands.Add(new CommandDefinition("checkselectorsyntax"));
            commands.Add(new CommandDefinition("crypt"));
            commands.Add(new CommandDefinition("diffmetrics"));
            commands.Add(new CommandDefinition("fileinfo"));
            commands.Add(new CommandDefinition("findchanged", "fc"));
            commands.Add(new CommandDefinition("backwards"));
            commands.Add(new CommandDefinition("findcheckouts", "fco"));
            commands.Add(new CommandDefinition("findprivate", "fp"));
            commands.Add(new CommandDefinition("getconfig"));
            commands.Add(new CommandDefinition("getrevision"));
            commands.Add(new CommandDefinition("gettaskbranches"));
            commands.Add(new CommandDefinition("getworkspacefrompath"));
            commands.Add(new CommandDefinition("linktask"));
            commands.Add(new CommandDefinition("location"));
            commands.Add(new CommandDefinition("manipulateselector"));
            commands.Add(new CommandDefinition("setselector", "sts"));
            commands.Add(new CommandDefinition("showselector", "ss"));

            // The caller receives this list itself. When no word has been typed yet,
            // GetAutocompletionForAll prints only each Name, so aliases are offered only once a
            // prefix is typed.
            return commands;
        }
    }
}
