/*
 * Recognizes "rev:" text with a single anchored regular expression and returns its pieces as
 * strings: body, branch, label, changeset and repository text. The body can be a path, "revid:N",
 * "itemid:N" or "serverpath:...". Except in the revid form, the body may be followed by one
 * "#br:", "#lb:", "#cs:" or "#sh:" qualifier and then by "@" with repository text. Parts absent
 * from the match come back as empty strings.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.Client.Common.Specs
{
    public static class RevSpecParser
    {
        //Example "rev:new:name@rep:testrepName@repserver:tcp:host:port" -> parsed
        private const string REV_BODY_GROUP_NAME = "revbody";
        /// <summary>
        /// Each character is consumed only where none of "#br:", "#lb:", "#cs:" or "#sh:" starts,
        /// so a path stops just before its qualifier. '@' is allowed, so in "rev:/a@rep:r" with no
        /// qualifier, the whole "/a@rep:r" becomes the body.
        /// </summary>
        private const string REV_PATH_VALID_CHAR_SEQUENCE = @"((?!#br:)(?!#lb:)(?!#cs:)(?!#sh:).)+";
        /// <summary>
        /// These lookaheads apply only at the start of the body, sending "revid:" and "itemid:"
        /// bodies to their own alternatives.
        /// </summary>
        private const string REV_PATH_REGEX = @"(?!revid:)(?!itemid:)" + REV_PATH_VALID_CHAR_SEQUENCE;
        private const string REV_BODY_PATH_REGEX = @"(?<" + REV_BODY_GROUP_NAME + ">" + REV_PATH_REGEX + ")";
        private const string REV_BODY_SERVER_PATH_REGEX =
            @"(?<" + REV_BODY_GROUP_NAME + ">serverpath:" + REV_PATH_REGEX + ")";

        private const string REV_BRANCH_GROUP_NAME = "brname";
        /// <summary>
        /// Branch names stop at '@' or '#'. A trailing "#LAST" is accepted but left out of the
        /// captured name.
        /// </summary>
        private const string REV_BRANCH_REGEX = @"(br:(?<" + REV_BRANCH_GROUP_NAME + ">[^@#]+)(#LAST)?)";

        private const string REV_LABEL_GROUP_NAME = "lbname";
        private const string REV_LABEL_REGEX = @"(lb:(?<" + REV_LABEL_GROUP_NAME + ">[^@#]+))";

        private const string REV_CSET_GROUP_NAME = "csnumber";
        private const string REV_CSET_REGEX = @"(cs:(?<" + REV_CSET_GROUP_NAME + ">[0-9]+))";

        private const string REV_SHELVE_GROUP_NAME = "shnumber";
        private const string REV_SHELVE_REGEX = @"(sh:(?<" + REV_SHELVE_GROUP_NAME + ">[0-9]+))";

        private const string REV_REPSPEC_GROUP_NAME = "repspec";
        private const string REV_REPSPEC_REGEX = @"(@(?<" + REV_REPSPEC_GROUP_NAME + ">.+))";

        private const string REV_ADDITIONAL_INFO_REGEX = @"(" +
            @"\#" +
            @"(" + REV_CSET_REGEX +
            @"|" + REV_SHELVE_REGEX +
            @"|" + REV_LABEL_REGEX +
            @"|" + REV_BRANCH_REGEX +
            @")" + REV_REPSPEC_REGEX + @"?)";

        //revpath
        private const string REV_PATH_SPEC_REGEX =
            REV_BODY_PATH_REGEX +
            REV_ADDITIONAL_INFO_REGEX +
            @"?";

        //revid
        private const string REV_BODY_REVID_SPEC_REGEX =
            @"(?<" + REV_BODY_GROUP_NAME + ">revid:[0-9]+)";

        private const string REV_REVID_SPEC_REGEX =
            REV_BODY_REVID_SPEC_REGEX +
            @"(@(?<" + REV_REPSPEC_GROUP_NAME + ">.+))?";

        //itemid
        private const string REV_BODY_ITEMID_SPEC_REGEX =
            @"(?<" + REV_BODY_GROUP_NAME + ">itemid:[0-9]+)";

        /// <summary>
        /// Unlike the path form, the item id and server path forms require a qualifier.
        /// </summary>
        private const string REV_ITEMID_SPEC_REGEX =
            REV_BODY_ITEMID_SPEC_REGEX +
            REV_ADDITIONAL_INFO_REGEX;

        //serverpath
        private const string REV_SERVER_PATH_SPEC_REGEX =
            REV_BODY_SERVER_PATH_REGEX +
            REV_ADDITIONAL_INFO_REGEX;

        private const string REV_REGEX =
            @"^rev:(" +
            REV_PATH_SPEC_REGEX + @"|" +
            REV_REVID_SPEC_REGEX + @"|" +
            REV_ITEMID_SPEC_REGEX + @"|" +
            REV_SERVER_PATH_SPEC_REGEX + @")$";

        public static bool TryParse(string intspec,
            ref string body,
            ref string brName,
            ref string lbName,
            ref string csNumber,
            ref string repspec)
        {
            Regex re = new Regex(REV_REGEX);
            Match m = re.Match(intspec);

            if (!m.Success)
                return false;

            // Group.ToString returns the captured text, or an empty string for a group that did
            // not take part in the match. For example, "rev:/src/a.cs#br:/main@rep:r" gives body
            // "/src/a.cs", brName "/main" and repspec "rep:r".
            body = m.Groups[REV_BODY_GROUP_NAME].ToString();
            brName = m.Groups[REV_BRANCH_GROUP_NAME].ToString();
            lbName = m.Groups[REV_LABEL_GROUP_NAME].ToString();
            csNumber = m.Groups[REV_CSET_GROUP_NAME].ToString();
            string csShNumber = m.Groups[REV_SHELVE_GROUP_NAME].ToString();

            // A shelve number is returned through csNumber with a leading '-', so "#sh:7" yields
            // csNumber "-7".
            if (!String.IsNullOrEmpty(csShNumber))
                csNumber = "-" + csShNumber;

            repspec = m.Groups[REV_REPSPEC_GROUP_NAME].ToString();

            return true;
        }
    }
}
