/*
 * Holds one row of workspace status output: the raw values together with the printable texts that
 * the table printer aligns. The row is XML-serializable.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class StatusChangeInfo
    {
        /// <summary>
        /// These delegates read a text or a text length from a row; the table formatter applies one
        /// per column.
        /// </summary>
        public delegate string GetField(StatusChangeInfo info);
        public delegate int GetFieldLength(StatusChangeInfo info);

        public EnumRevisionType RevisionType;

        /// <summary>
        /// Written as the LastModified element using the configured output date format. The setter
        /// discards its input, so reading XML back leaves LastModified unset.
        /// </summary>
        [XmlElement("LastModified")]
        public string XmlLastModified
        {
            get
            {
                return XmlOutputSerializer.DateToString(LastModified);
            }
            set
            {
                //do nothing
            }
        }
        public string Type = string.Empty;
        public string TypeVerbose = string.Empty;
        public string Path = string.Empty;
        public string OldPath = string.Empty;
        public string PrintableMovedPath = string.Empty;
        public string MergesInfo = string.Empty;
        public double SimilarityPerUnit = 0;
        public string Similarity = string.Empty;
        public long Size = 0;
        public string PrintableSize = string.Empty;
        [XmlIgnore]
        public DateTime LastModified;
        public string PrintableLastModified = string.Empty;
    }
}
