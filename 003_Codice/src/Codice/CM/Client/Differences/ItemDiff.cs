/*
 * Records one difference between a base sequence and a compared one: its kind (such as added,
 * removed or replaced), the position on each side, the old and new payloads as plain objects, and
 * an optional collection of finer differences nested inside it. Each constructor fixes the kind
 * from the arguments it receives, and -1 stands for no position on the compare side. ToString
 * renders a localized multi-line description, and Equals compares two records field by field.
 */
using System;
using System.Text;

using Codice.CM.Common;

namespace Codice.CM.Client.Differences
{
    [Serializable]
    public class ItemDiff
    {
        public int BasePosition
        {
            get { return m_basePosition; }
            set { m_basePosition = value; }
        }

        public int ComparePosition
        {
            get { return m_comparePosition; }
            set { m_comparePosition = value; }
        }

        public object OldData
        {
            get { return m_oldData; }
            set { m_oldData = value; }
        }

        public object NewData
        {
            get { return m_newData; }
            set { m_newData = value; }
        }

        public DifferenceType DiffType
        {
            get { return m_diffType; }
            set { m_diffType = value; }
        }

        /// <summary>
        /// Holds the differences nested inside this one; no constructor sets it, so it stays null
        /// until a caller assigns it.
        /// </summary>
        public DiffCollection DifferencesInsideDiff
        {
            get { return mDifferencesInsideDiff; }
            set { mDifferencesInsideDiff = value; }
        }

        /// <summary>
        /// Builds a Removed difference: only the base side has a position and data, so
        /// ComparePosition is -1 and NewData is null.
        /// </summary>
        public ItemDiff(int basePosition, object oldData)
        {
            m_basePosition = basePosition;
            m_comparePosition = -1;
            m_newData = null;
            m_oldData = oldData;
            m_diffType = DifferenceType.Removed;
        }

        /// <summary>
        /// Builds an Added difference that keeps both positions and the new data, with OldData left
        /// null.
        /// </summary>
        public ItemDiff(int basePosition, int comparePosition, object newData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            m_oldData = null;
            m_diffType = DifferenceType.Added;
        }

        /// <summary>
        /// Builds a Replaced difference carrying both positions and both payloads.
        /// </summary>
        public ItemDiff(int basePosition, int comparePosition, object newData , object oldData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            m_oldData = oldData;
            m_diffType = DifferenceType.Replaced;
        }

        /// <summary>
        /// Builds a difference of the given kind and keeps only the arguments that kind uses; the
        /// other arguments are dropped even when they are non-null.
        /// </summary>
        public ItemDiff(
            int basePosition, 
            int comparePosition, 
            DifferenceType type,
            object oldData, 
            object newData)
        {
            // An undefined enum value throws before any field is set.
            if (!Enum.IsDefined(typeof(DifferenceType), type))
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.InvalidDifferenceType));

            // Here the missing side's payload is string.Empty rather than null, unlike in the
            // other constructors. As a result, ToString still prints an OldData or NewData line
            // for that side, and Equals matches only a record holding an equal empty string. A
            // defined value not handled here leaves both positions at 0 and both payloads null.
            switch (type)
            {
                case DifferenceType.Added:
                    m_basePosition = basePosition;
                    m_comparePosition = comparePosition;
                    m_newData = newData;
                    m_oldData = string.Empty;
                    break;
                case DifferenceType.Removed:
                    m_basePosition = basePosition;
                    m_comparePosition = -1;
                    m_newData = string.Empty;
                    m_oldData = oldData;
                    break;
                case DifferenceType.Replaced:
                    m_basePosition = basePosition;
                    m_comparePosition = comparePosition;
                    m_newData = newData;
                    m_oldData = oldData;
                    break;
            }

            m_diffType = type;
        }

        /// <summary>
        /// Writes one line per field, each prefixed by its localized label. The compare position is
        /// left out when it is -1, and each payload is left out when it is null, so a Removed item
        /// built by the two-argument constructor prints no compare position and no new data.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.Diff)).Append("\n");
            buffer.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.BasePosition)).Append(
                BasePosition).Append("\n");

            if (ComparePosition != -1)
                buffer.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.CompPosition)).Append(
                    ComparePosition).Append("\n");

            if (OldData != null)
                buffer.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.OldData)).Append(
                    OldData).Append("\n");

            if (NewData != null)
                buffer.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NewData)).Append(
                    NewData).Append("\n");

            buffer.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.Type)).Append(
                DiffType.ToString()).Append("\n");

            return buffer.ToString();
        }

        /// <summary>
        /// Two records match when their kind, base position and both payloads agree. Payloads are
        /// compared through their own Equals, and null matches only null. ComparePosition and the
        /// nested differences are not compared. This overload takes an ItemDiff and does not
        /// override object.Equals.
        /// </summary>
        public bool Equals(ItemDiff difference) 
        {
            if (difference == null)
                return false;

            if (DiffType != difference.DiffType)
                return false;

            if (BasePosition != difference.BasePosition)
                return false;

            if (OldData == null)
            {
                if (difference.OldData != null)
                    return false;
            }
            else
            {
                if (!OldData.Equals(difference.OldData))
                    return false;
            }

            if (NewData == null)
            {
                if (difference.NewData != null)
                    return false;
            }
            else
            {
                if (!NewData.Equals(difference.NewData))
                    return false;
            }
            
            return true;
        }

        int m_basePosition;
        int m_comparePosition;
        object m_oldData;
        object m_newData;
        DifferenceType m_diffType;

        DiffCollection mDifferencesInsideDiff;
    }
}
