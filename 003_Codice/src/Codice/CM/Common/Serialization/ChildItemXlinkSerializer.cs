/*
 * Reads an xlink record from a binary stream: a GUID with a writable flag in either byte order,
 * then a field that is either a count of expansion rules or the root path, then name, changeset
 * GUID, repository spec and two relative-location flags. DeserializeXlink drives the read and
 * hands the ambiguous parts to DeserializeXlinkBasicInfo and IsNumExpansionRules, so the reads
 * must stay in this order. SerializeExpansionRules writes the rule block in the shape
 * DeserializeExpansionRules reads.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class ChildItemXlinkSerializer
    {
        /// <summary>
        /// Returns null when the leading GUID is the null-object marker, and in that case nothing
        /// after those 16 bytes is consumed.
        /// </summary>
        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            Xlink xlink = DeserializeXlinkBasicInfo(reader);
            if (xlink == null)
                return null;

            // This string is ambiguous: "2" means two expansion rules follow with the root after
            // them, "/src" is taken directly as the root, and "-1" yields null rules and then
            // still reads the root.
            string field = reader.ReadString();
            short numExpansionRules;
            if (IsNumExpansionRules(field, out numExpansionRules))
            {
                xlink.ExpansionRules = DeserializeExpansionRules(numExpansionRules, reader);
                xlink.Root = reader.ReadString();
            }
            else
            {
                xlink.Root = field;
            }

            xlink.Name = reader.ReadString();
            xlink.ChangesetGuid = new Guid(reader.ReadBytes(16));
            xlink.RepSpec = SerializedObjectManager.DeserializeRepSpec(reader);
            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();
            return xlink;
        }

        /// <summary>
        /// Writes the count as a string, with null written as "-1", followed by each rule's branch
        /// GUID, target branch GUID and user-defined flag; DeserializeExpansionRules reads these
        /// back in the same order.
        /// </summary>
        static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                writer.WriteString(EMPTY_EXPANSION_RULES.ToString());
                return;
            }

            writer.WriteString(expansionRules.Count.ToString());

            foreach (ExpansionRule expansionRule in expansionRules)
            {
                writer.WriteBytes(expansionRule.Branch.ToByteArray());
                writer.WriteBytes(expansionRule.TargetBranch.ToByteArray());
                writer.WriteBool(expansionRule.bIsUserDefined);
            }
        }

        /// <summary>
        /// A field starting with '/' is always a root; otherwise a value that parses as a 16-bit
        /// integer is a rule count, and anything else is logged and used as root with the count
        /// reset to -1.
        /// </summary>
        static bool IsNumExpansionRules(string field, out short numExpansionRules)
        {
            numExpansionRules = EMPTY_EXPANSION_RULES;

            // a non empty root field (or the same if TryParse returns false)
            // is never going to start with a /
            if (field[0] == '/')
                return false;

            if (Int16.TryParse(field, out numExpansionRules))
                return true;

            mLog.WarnFormat("The field '{0}' is not a valid root (cm path) but it's not a number so it will be used as root.", field);

            numExpansionRules = EMPTY_EXPANSION_RULES;
            return false;
        }

        static IList<ExpansionRule> DeserializeExpansionRules(
            short numExpansionRules, PlasticBinaryReader reader)
        {
            // A negative count, such as the -1 written for null, gives null rather than an empty
            // list.
            if (numExpansionRules < 0)
                return null;

            IList<ExpansionRule> expansionRules = new List<ExpansionRule>(numExpansionRules);

            for (int i = 0; i < numExpansionRules; i++)
            {
                ExpansionRule expansionRule = new ExpansionRule();
                expansionRule.Branch = new Guid(reader.ReadBytes(16));
                expansionRule.TargetBranch = new Guid(reader.ReadBytes(16));
                expansionRule.bIsUserDefined = reader.ReadBoolean();

                expansionRules.Add(expansionRule);
            }

            return expansionRules;
        }

        /// <summary>
        /// The 17 bytes read here come in two layouts, GUID then writable flag or flag then GUID; a
        /// byte can be a flag only if it is 0 or 1, so the layout is chosen by which end holds such
        /// a byte.
        /// </summary>
        static Xlink DeserializeXlinkBasicInfo(PlasticBinaryReader reader)
        {
            byte[] guidAsBytes = reader.ReadBytes(16);
            Guid gui = new Guid(guidAsBytes);
            if (gui == GUID_FOR_NULL_OBJECT)
                return null;

            byte lastByte = reader.ReadByte();

            Xlink xlink = new Xlink();

            bool bIsBooleanByte = IsBooleanByte(guidAsBytes[0]);
            bool bIsLastByteBoolean = IsBooleanByte(lastByte);

            // First byte is not 0 or 1 but the last is: GUID first, flag last.
            if (!bIsBooleanByte && bIsLastByteBoolean)
            {
                xlink.GUID = gui;
                xlink.Writable = lastByte == TRUE_BYTE_VALUE;
                return xlink;
            }

            // First byte is 0 or 1 but the last is not: flag first, so a leading 1 and a trailing
            // 0x7A give Writable true and a GUID built from bytes 1 through 16.
            if (bIsBooleanByte && !bIsLastByteBoolean)
            {
                List<byte> bytesToNewGuid = new List<byte>(16);
                for (int i = 1; i < guidAsBytes.Length; i++)
                {
                    bytesToNewGuid.Add(guidAsBytes[i]);
                }
                bytesToNewGuid.Add(lastByte);

                xlink.GUID = new Guid(bytesToNewGuid.ToArray());
                xlink.Writable = guidAsBytes[0] == TRUE_BYTE_VALUE;
                return xlink;
            }

            // Ambiguous bytes: xlink goes last to maintain 6.0 comportment
            xlink.GUID = gui;
            xlink.Writable = lastByte == TRUE_BYTE_VALUE;
            // When both ends or neither end can be a flag, the GUID-first reading is used and
            // logged.
            mLog.WarnFormat(
                "Ambiguous xlink format, used the new format (GUID+Boolean). Xlink: {0} Writable: {1}", xlink.GUID, xlink.Writable);
            return xlink;
        }

        static bool IsBooleanByte(byte byteValue)
        {
            return (TRUE_BYTE_VALUE == byteValue) || (byteValue == FALSE_BYTE_VALUE);
        }

        const byte FALSE_BYTE_VALUE = 0;
        const byte TRUE_BYTE_VALUE = 1;
        const short EMPTY_EXPANSION_RULES = -1;

        static readonly Guid GUID_FOR_NULL_OBJECT = Guid.Empty;

        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");
    }
}
