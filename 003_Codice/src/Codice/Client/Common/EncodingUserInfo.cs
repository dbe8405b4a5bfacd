/*
 * Wraps a framework EncodingInfo so that encodings can be listed, sorted and shown by display name
 * and code page. GetEncodings builds that list from Encoding.GetEncodings, skips entries whose
 * Name equals Encoding.UTF32.EncodingName, and drops any entry whose processing throws.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.Common
{
    public class EncodingUserInfo
    {
        EncodingInfo mInfo;

        public static List<EncodingUserInfo> GetEncodings()
        {
            List<EncodingUserInfo> result = new List<EncodingUserInfo>();

            // An exception for one entry is swallowed, so the remaining entries are still listed.
            foreach (EncodingInfo info in Encoding.GetEncodings())
            {
                try
                {
                    if (info.Name.Equals(Encoding.UTF32.EncodingName))
                    {
                        continue;
                    }

                    result.Add(new EncodingUserInfo(info));
                }
                catch
                {
                    // cannot be converted to encoding
                }
            }

            return result;
        }

        public EncodingUserInfo(EncodingInfo info)
        {
            mInfo = info;
        }

        public Encoding GetEncoding()
        {
            return mInfo.GetEncoding();
        }

        public string Name
        {
            get { return mInfo.Name; }
        }

        public string DisplayName
        {
            get { return mInfo.DisplayName; }
        }

        public int CodePage
        {
            get { return mInfo.CodePage; }
        }

        public override string ToString()
        {
            return string.Format(
                "{0} - {1}",
                mInfo.DisplayName,
                mInfo.CodePage);
        }
    }
}
