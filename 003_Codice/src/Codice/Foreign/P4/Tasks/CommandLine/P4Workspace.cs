/*
 * Reads and writes Perforce client specs as text. Parse splits a spec into string fields and list
 * fields with ParseClientSpec, then copies the known keys into typed members. ToString fills the
 * ClientSpecFormat template from those members and indents multi-line values with
 * FormatMultilineField.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4Workspace
    {
        public string Client;
        public string Description;
        public string OwnerName;
        public string Root;
        public P4ViewMap ViewMap { get; set; }
        public P4StringEnum<P4ClientOption> Options;
        public string SubmitOptions;
        public P4StringEnum<P4LineEnd> LineEnd;
        public string View;

        /// <summary>
        /// Keys absent from the spec leave their members unchanged, and the method returns true in
        /// every case.
        /// </summary>
        public bool Parse(string spec)
        {
            Dictionary<string, object> fields = ParseClientSpec(spec);

            if (fields.ContainsKey("Client"))
                this.Client = fields["Client"] as string;

            if (fields.ContainsKey("Owner"))
                OwnerName = fields["Owner"] as string;

            if (fields.ContainsKey("Root"))
                Root = fields["Root"] as string;

            if (fields.ContainsKey("Description"))
            {
                // A Description written on its key line is stored as a string and is not copied.
                // List lines are joined with CRLF.
                if (fields["Description"] is IList<string>)
                {
                    IList<string> description = fields["Description"] as IList<string>;

                    Description = string.Empty;
                    for (int i = 0; i < description.Count; ++i)
                    {
                        if (i > 0) Description += "\r\n";
                        Description += description[i];
                    }
                }
                else if (fields["Description"] is List<string>)
                {
                    List<string> description = fields["Description"] as List<string>;
                    Description = string.Join("\r\n", description.ToArray());
                }
            }

            if (fields.ContainsKey("View"))
            {
                // The View list is handed to P4ViewMap as an array, and a View with text on its
                // own key line is ignored.
                if (fields["View"] is IList<string>)
                    ViewMap = new P4ViewMap((fields["View"] as IList<string>).ToArray());
            }

            if (fields.ContainsKey("Options"))
                Options = ParseP4ClientOption(fields["Options"] as string);

            // Assigning a string goes through the implicit conversion, so case is ignored and
            // unknown text becomes the default LineEnd.
            if (fields.ContainsKey("LineEnd"))
                LineEnd = fields["LineEnd"] as string;

            if (fields.ContainsKey("Stream"))
                Stream = fields["Stream"] as string;

            return true;
        }

        public override string ToString()
        {
            string description = string.Empty;
            if (!string.IsNullOrEmpty(Description) )
                description = FormatMultilineField(Description.ToString());

            string depotRoots = string.Empty;
            string views = string.Empty;
            if (ViewMap != null)
                views = FormatMultilineField(ViewMap.ToString());

            string _stream = string.Empty;
            // The Stream line and its blank line are written only when Stream is set. The change
            // view and server ID slots stay empty.
            if (Stream != null)
                _stream = "Stream:\t" + FormatMultilineField(Stream.ToString()) + "\n\n";

            string _changeView = string.Empty;
            string _serverID = string.Empty;

            // Update, Access, Host and AltRoots are always written empty.
            return string.Format(ClientSpecFormat, this.Client,
                                string.Empty, string.Empty,
                                OwnerName, string.Empty, description,
                                Root, depotRoots, OptionsToString(),
                                SubmitOptions, LineEnd.ToString(),
                                _stream, _changeView,
                                _serverID, views);
        }

        public string OptionsToString()
        {
            // Every option is written in either its positive form or its no form, in a fixed
            // order. For example, only Clobber set gives "noallwrite clobber nocompress unlocked
            // nomodtime normdir".
            return string.Format("{0} {1} {2} {3} {4} {5}",
                                 (Options & P4ClientOption.AllWrite) != 0 ? "allwrite" : "noallwrite",
                                 (Options & P4ClientOption.Clobber) != 0 ? "clobber" : "noclobber",
                                 (Options & P4ClientOption.Compress) != 0 ? "compress" : "nocompress",
                                 (Options & P4ClientOption.Locked) != 0 ? "locked" : "unlocked",
                                 (Options & P4ClientOption.ModTime) != 0 ? "modtime" : "nomodtime",
                                 (Options & P4ClientOption.RmDir) != 0 ? "rmdir" : "normdir");
        }

        public static string FormatMultilineField(string multiline)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(multiline))
                result = multiline.Replace("\r", "").Trim('\r', '\n').Replace("\n", "\n\t").Trim();

            return result;
        }

        private static String ClientSpecFormat =
            @"Client:	{0}

Update:	{1}

Access:	{2}

Owner:	{3}

Host:	{4}

Description:
	{5}

Root:	{6}

AltRoots:
	{7}

Options:	{8}

SubmitOptions:	{9}

LineEnd:	{10}

{11}{12}{13}View:
	{14}
";

        public Dictionary<string, object> ParseClientSpec(string spec)
        {
            Dictionary<string, object> specfields = new Dictionary<string, object>();
            string curr_key = string.Empty;
            List<string> curr_list_value = null;
            // Splitting on both CR and LF with empty entries removed drops blank lines. It also
            // leaves every remaining line at least one character long, so reading its first
            // character cannot go out of range.
            string[] fields = spec.Split(new char[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < fields.Length; ++i)
            {
                // Comment lines are gathered under the _comments key, joined with CRLF in their
                // original order.
                if (fields[i][0] == '#')
                {
                    if (!specfields.ContainsKey("_comments"))
                    {
                        specfields["_comments"] = fields[i];
                    }
                    else
                    {
                        specfields["_comments"] += "\r\n";
                        specfields["_comments"] += fields[i];
                    }
                }
                else if (fields[i][0] == '\t')
                {
                    // continue an array
                    curr_list_value.Add(fields[i].TrimStart('\t'));
                }
                else
                {
                    // new key?
                    string strimmed = fields[i].Trim();
                    int firstcolon = strimmed.IndexOf(':');
                    // A line with no colon, or with a colon at position 0, is ignored, and a key
                    // line ends any list in progress.
                    if (firstcolon > 0)
                    {
                        curr_list_value = null;
                        string key = strimmed.Substring(0, firstcolon);
                        // Text after the colon makes a string value, so "Root:\t/ws" stores /ws. A
                        // bare "View:" starts a list that the following tab-indented lines fill.
                        if (firstcolon < strimmed.Length - 1)
                        {
                            specfields[key] = strimmed.Substring(firstcolon + 1).Trim();
                        }
                        else
                        {
                            // array begins
                            curr_list_value = new List<string>();
                            specfields[key] = curr_list_value;
                        }
                    }
                }
            }

            return specfields;
        }

        /// <summary>
        /// Each flag is set unless its negative word appears as a substring, so empty text sets all
        /// six flags. For example, "noallwrite clobber nocompress unlocked nomodtime normdir" sets
        /// only Clobber, and a null spec throws.
        /// </summary>
        public static P4ClientOption ParseP4ClientOption(string spec)
        {
            P4ClientOption value = P4ClientOption.None;
            if (!spec.Contains("noallwrite"))
                value |= P4ClientOption.AllWrite;
            if (!spec.Contains("noclobber"))
                value |= P4ClientOption.Clobber;
            if (!spec.Contains("nocompress"))
                value |= P4ClientOption.Compress;
            if (!spec.Contains("unlocked"))
                value |= P4ClientOption.Locked;
            if (!spec.Contains("nomodtime"))
                value |= P4ClientOption.ModTime;
            if (spec.Contains("normdir"))
                return value;

            value |= P4ClientOption.RmDir;
            return value;
        }

        public string Stream { get; set; }
    }
}
