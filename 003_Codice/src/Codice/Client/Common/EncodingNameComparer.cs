/*
 * Orders EncodingUserInfo entries by DisplayName using the current culture's string comparison, as
 * GetSystemEncodings requires.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    class EncodingNameComparer : IComparer<EncodingUserInfo>
    {
        public int Compare(EncodingUserInfo x, EncodingUserInfo y)
        {
            return StringComparer.CurrentCulture.Compare(
                x.DisplayName, y.DisplayName);
        }
    }
}
