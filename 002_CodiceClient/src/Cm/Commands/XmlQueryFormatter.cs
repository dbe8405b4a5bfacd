/*
 * Formats query results as XML. The output has a PLASTICQUERY root element whose declaration names
 * the output encoding, one element per result named after the upper-cased object type, and one
 * upper-cased child element per field. Field values are XML-escaped before they are inserted.
 * Dates default to the "yyyy-MM-ddTHH:mm:ssK" pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class XmlQueryFormatter : QueryFormatter
    {
        /// <summary>
        /// Example: caption "ITEM" with fields name and date gives "  &lt;ITEM&gt;\r\n
        /// &lt;NAME&gt;{name}&lt;/NAME&gt;\r\n    &lt;DATE&gt;{date}&lt;/DATE&gt;\r\n
        /// &lt;/ITEM&gt;". The tripled braces in the format string produce the literal "{name}"
        /// placeholders, which the base class fills in.
        /// </summary>
        protected virtual string GetFormatterString(string caption, List<string> fields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string field in fields)
                sb.Append(string.Format("    <{0}>{{{1}}}</{0}>\r\n",
                    field.ToUpper(), field));
            return string.Format("  <{0}>\r\n{1}  </{0}>", caption, sb);
        }
        protected override string GetDefaultFormat(EnumQueryObjectType type, string objectName)
        {
            // Returns null when mFormatters is null or holds no field list for this type.
            if (mFormatters == null) return null;
            string caption = type.ToString().ToUpper();
            List<string> fields = null;
            if (mFormatters.TryGetValue(type, out fields))
                return GetFormatterString(caption, fields);
            return null; ;
        }
        internal XmlQueryFormatter(ICmdNotifier notifier, EnumQueryObjectType type,
            string objectName, string format, string dateformat,
            string file, Encoding encoding)
            : base(notifier, type, objectName, format,
                  string.IsNullOrEmpty(dateformat) ? "yyyy-MM-ddTHH:mm:ssK" : dateformat,
                  file, encoding)
        { }

        internal override void PrintPreffix()
        {
            Encoding encoding = mEncoding;
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            // With no encoding given, the declaration names UTF-8 through its WebName, "utf-8".
            string preffix = string.Format("<?xml version=\"1.0\" encoding=\"{0}\" ?>\r\n" +
                                            "<PLASTICQUERY>",
                                            encoding.WebName);
            Dump(preffix);
        }
        internal override void PrintSuffixAndDump()
        {
            // The closing root tag is queued before the base class runs its own suffix and dump.
            string suffix = string.Format("</PLASTICQUERY>");
            Dump(suffix);
            base.PrintSuffixAndDump();
        }

        /// <summary>
        /// Each value goes through SecurityElement.Escape, which turns &lt;, &gt;, &amp;, " and '
        /// into entities, so "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        protected override string[] ScapeSolvedFields(string[] solvedFields)
        {
            string[] result = new string[solvedFields.Length];
            for (int i = 0; i < solvedFields.Length; ++i)
            {
                result[i] = ScapeTextField(solvedFields[i]);
            }
            return result;
        }
        private string ScapeTextField(string text)
        {
            return SecurityElement.Escape(text);
        }
    }
}
