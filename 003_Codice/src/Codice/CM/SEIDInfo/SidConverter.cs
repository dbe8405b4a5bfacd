/*
 * Converts Windows security identifiers between their binary layout and the "S-1-..." text form,
 * in both directions. ConvertToStringSid reads a revision byte, a sub-authority count, a 48-bit
 * big-endian authority and 32-bit little-endian sub-authorities. ConvertToSbyteSid rebuilds that
 * byte layout from the text through the private helpers, which turn each field into hex digit
 * pairs and parse them back into bytes. Both public methods wrap any failure in one exception that
 * carries the original message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using Codice.CM.Common;

namespace Codice.CM.SEIDInfo
{
    public class SidConverter
    {
        /// <summary>
        /// Needs at least 8 + 4 * count bytes, so 01 01 00 00 00 00 00 05 12 00 00 00 yields
        /// "S-1-5-18". A null or short array fails inside the try and surfaces as CANT_CONVERT_SID.
        /// </summary>
        public static string ConvertToStringSid(byte[] rawBytes)
        {
            try
            {
                int version = rawBytes[0];
                if (version != 1)
                    throw new ArgumentException("Invalid SID version");

                int subAuthorityCount = rawBytes[1];
                if (subAuthorityCount > 15)
                    throw new ArgumentException("Invalid SID");

                StringBuilder strSid = new StringBuilder();
                strSid.Append("S-1");

                strSid.Append("-");
                // this "rare" 48-bit value is stored "big-endian", so we need to do it 
                // the hard way:
                ulong authority =
                      ((ulong)rawBytes[2] << 40)
                    | ((ulong)rawBytes[3] << 32)
                    | ((ulong)rawBytes[4] << 24)
                    | ((ulong)rawBytes[5] << 16)
                    | ((ulong)rawBytes[6] << 8)
                    | ((ulong)rawBytes[7]);

                strSid.Append(authority);

                // after the 6-byte authority value, the SubAuthorities follow,
                // each being a 32-bit integer:
                for (int subAuthority = 0; subAuthority < subAuthorityCount; ++subAuthority)
                {
                    // Sub-authorities start after the 2 header bytes and the 6 authority bytes, so
                    // the third one (index 2) starts at offset 16.
                    int offset = 8 + subAuthority * 4;

                    uint subAuth =
                          rawBytes[offset + 0]
                        | ((uint)rawBytes[offset + 1] << 8)
                        | ((uint)rawBytes[offset + 2] << 16)
                        | ((uint)rawBytes[offset + 3] << 24);

                    strSid.Append("-");
                    strSid.Append(subAuth);
                }

                return strSid.ToString();
            }
            catch (Exception ex)
            {
                throw new CmException("CANT_CONVERT_SID", ex.Message);
            }
        }

        /// <summary>
        /// Returns null instead of throwing for null, empty or dash-free input. "S-1-5-18" splits
        /// into S, 1, 5 and 18, which gives revision 1, one sub-authority and 12 bytes in total.
        /// </summary>
        public static sbyte[] ConvertToSbyteSid(string sid)
        {
            if (sid == null || sid == string.Empty) return null;
            if (sid.IndexOf("-") < 0) return null;

            try
            {
                string[] subSids = sid.Split("-".ToCharArray());

                // The first three parts are the "S" prefix, the revision and the authority, so
                // every later part is a sub-authority. The count must fit in a byte, or byte.Parse
                // throws.
                int subAuthorityCount = subSids.Length - 3;
                List<byte> listSid = new List<byte>();
                listSid.Add(byte.Parse(subSids[1]));
                listSid.Add(byte.Parse(subAuthorityCount.ToString()));
                listSid.AddRange(ConvertTo48bitBigEndian(subSids[2]));

                for (int i = 3; i < subSids.Length; i++)
                {
                    listSid.AddRange(ConvertTo32bitLittleEndian(subSids[i]));
                }

                return ConvertToSbyte(listSid);
            }
            catch (Exception ex)
            {
                throw new Exception(
                   string.Format("INVALID_SID_FORMAT: '{0}' for sid '{1}'", ex.Message, sid));
            }
        }

        /// <summary>
        /// Casts each byte to sbyte, so values above 127 come out negative; for example, 200
        /// becomes -56.
        /// </summary>
        static sbyte[] ConvertToSbyte(List<byte> list)
        {
            sbyte[] resultSid = new sbyte[list.Count];

            for (int i = 0; i < list.Count; i++)
                resultSid[i] = (sbyte)list[i];

            return resultSid;
        }

        static byte[] ConvertTo48bitBigEndian(string s)
        {
            byte[] bytes = new byte[6];
            string value = string.Empty;
            // If the text contains "0x", everything after its first two characters is read as hex
            // pairs; fewer than 12 digits make Substring throw, and digits past the twelfth are
            // ignored. Otherwise a decimal value is padded to 12 hex digits, so 5 yields 00 00 00
            // 00 00 05.
            if (s.IndexOf("0x") >= 0)
            {
                value = s.Substring(2, s.Length - 2);
            }
            else
            {
                ulong structure = ulong.Parse(s);
                value = String.Format("{0:X12}", structure);
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(value.Substring(2 * i, 2),
                NumberStyles.HexNumber);
            }

            return bytes;
        }

        /// <summary>
        /// 21 is formatted as "00000015" and split into 00 00 00 15, most significant byte first.
        /// It is then reversed to 15 00 00 00.
        /// </summary>
        static byte[] ConvertTo32bitLittleEndian(string s)
        {
            UInt32 structure = UInt32.Parse(s);
            string value = String.Format("{0:X8}", structure);

            byte[] bytes = new byte[4];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(value.Substring(2 * i, 2),
                NumberStyles.HexNumber);
            }

            bytes = Reverse(bytes);

            return bytes;
        }

        static byte[] Reverse(byte[] other)
        {
            byte[] zReturn = new byte[other.Length];

            for (int i = 0; i < zReturn.Length; i++)
            {
                zReturn[i] = other[zReturn.Length - i - 1];
            }

            return zReturn;
        }
    }
}
