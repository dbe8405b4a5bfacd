/*
 * Two identity types for security subjects, both compared by value. SecurityMember compares by
 * name and group flag. SEID compares by data string and group flag and also carries a password.
 * SEID leaves the password out of Equals and GetHashCode and offers EqualsWithPassword for the
 * stricter test. Its hash code is cached in non-serialized fields, so a deserialized copy computes
 * it again.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class SecurityMember
    {
        public SecurityMember(
            string name,
            bool isGroup)
        {
            Name = name;
            IsGroup = isGroup;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is SecurityMember))
                return false;

            SecurityMember member = (SecurityMember)obj;

            // string.Compare without options is culture-sensitive and case-sensitive. A null Name
            // equals only another null Name.
            return (string.Compare(Name, member.Name) == 0) &&
                   (IsGroup == member.IsGroup);
        }

        public override int GetHashCode()
        {
            // Name must be non-null here, or GetHashCode throws.
            return Name.GetHashCode() ^
                IsGroup.GetHashCode();
        }

        public string Name;
        public bool IsGroup;
    }

    [Serializable]
    public class SEID : ICloneable
    {
        public SEID()
        {
        }

        public SEID(
            string data,
            bool bIsGroup)
        {
            mData = data;
            mbIsGroup = bIsGroup;
        }

        public SEID(string data,
                    bool bIsGroup,
                    string password)
        {
            mData = data;
            mbIsGroup = bIsGroup;
            mPassword = password;
        }

        public override bool Equals(object obj)
        {
            if (obj is SEID)
            {
                SEID toBeCompared = (SEID)obj;
                return toBeCompared.mData == mData
                    && toBeCompared.mbIsGroup == mbIsGroup;
            }
            return false;
        }

        public bool EqualsWithPassword(Object obj)
        {
            // The password is compared only once the data and group flag already match.
            if (Equals(obj))
                return ((SEID)obj).mPassword == mPassword;

            return false;
        }

        public object Clone()
        {
            return new SEID(mData, mbIsGroup, mPassword);
        }

        public override int GetHashCode()
        {
            if (mbCalculatedHashCode)
                return mHashCode;

            // Joins the data, a '?' and the group flag, for example "OWNER?False", and hashes that
            // string. The cache stays valid because only the constructors set mData and mbIsGroup.
            mHashCode = (mData + '?' + mbIsGroup).GetHashCode();
            mbCalculatedHashCode = true;
            return mHashCode;
        }

        public bool IsGroup
        {
            get
            {
                return mbIsGroup;
            }
        }

        public string Data
        {
            get
            {
                return mData;
            }
        }

        public string Password
        {
            get
            {
                return mPassword;
            }
        }

        string mData;
        bool mbIsGroup;
        /// <summary>
        /// Defaults to empty, so the constructors that take no password leave it as an empty string
        /// rather than null.
        /// </summary>
        string mPassword = string.Empty;

        [System.NonSerialized]
        bool mbCalculatedHashCode;

        [System.NonSerialized]
        int mHashCode;
    }
}
