/*
 * Describes data kept outside the main store as three length-prefixed UTF-16 strings: the volume
 * GUID as text, a comment and a file name. ToByteArray writes them in the order FromByteArray
 * reads them, and IsPurgedExternalData reads just the first to see whether the volume is the purge
 * marker. File names follow the pattern base-repId-revId, with a suffix for segments other than
 * zero.
 */
using System;
using System.IO;
using System.Text;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    //
    //  La informacion que guardamos en el fichero externo es
    //  volume (string)
    //  comment
    //  filename
    //
    public class ExternalDataInfo
    {
        public bool IsPurgedData
        {
            get
            {
                return Volume == PURGE_VOLUME;
            }
        }

        /// <summary>
        /// Only IOException is caught and turned into null; a volume string that is not a valid
        /// GUID raises its format error to the caller.
        /// </summary>
        public static ExternalDataInfo FromByteArray(byte[] extData)
        {
            MemoryStream mstream = new MemoryStream(extData);
            BinaryReader reader = new BinaryReader(mstream, Encoding.Unicode);
            try
            {
                ExternalDataInfo res = new ExternalDataInfo();
                string sVol = reader.ReadString();
                res.Volume = new Guid(sVol);
                res.Comment = reader.ReadString();
                res.mFileName = reader.ReadString();
                return res;
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat(
                    "Error reading external data info block {0}", ex.Message);
                return null;
            }
            finally
            {
                reader.Close();
                mstream.Close();
            }
        }

        /// <summary>
        /// Any failure, including a malformed volume, is logged and reported as not purged.
        /// </summary>
        public static bool IsPurgedExternalData(byte[] data, int dataSize)
        {
            try
            {
                using (MemoryStream mstream = new MemoryStream(data, 0, dataSize, false))
                using (BinaryReader reader = new BinaryReader(mstream, Encoding.Unicode))
                {
                    string sVol = reader.ReadString();
                    Guid volume = new Guid(sVol);
                    return volume == PURGE_VOLUME;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error reading external data info block {0}", ex.Message);
                return false;
            }
        }

        public static ExternalDataInfo Create(
            Guid volume, string comment, string baseFileName, RepId repId, long revId)
        {
            ExternalDataInfo extdata = new ExternalDataInfo();

            extdata.Volume = volume;
            extdata.Comment = comment;
            extdata.mFileName = String.Format("{0}-{1}-{2}", baseFileName, repId, revId);

            return extdata;
        }

        /// <summary>
        /// Builds the same name as Create followed by GetFileName, without needing an instance.
        /// </summary>
        public static string NewFileName(RepId repId, long revId, ulong segment, string baseFileName)
        {
            if (segment == 0)
                return String.Format("{0}-{1}-{2}", baseFileName, repId, revId);

            return String.Format("{0}-{1}-{2}-{3}", baseFileName, repId, revId, segment);
        }

        public byte[] ToByteArray()
        {
            MemoryStream mstream = new MemoryStream();
            try
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(mstream, Encoding.Unicode);
                writer.WriteString(Volume.ToString());
                // A null comment is stored as an empty string, so after a round trip it reads back
                // as empty, not null.
                if (Comment == null)
                    writer.WriteString(String.Empty);
                else
                    writer.WriteString(Comment);
                writer.WriteString(mFileName);

                writer.Close();
                return mstream.GetBuffer();
            }
            finally
            {
                mstream.Close();
            }
        }

        /// <summary>
        /// Segment 0 keeps the stored name; otherwise the segment is appended, so "x-1-7" with
        /// segment 2 becomes "x-1-7-2".
        /// </summary>
        public string GetFileName(ulong segment)
        {
            if (segment == 0)
                return mFileName;

            return String.Format("{0}-{1}", mFileName, segment);
        }

        public Guid Volume;
        public string Comment;
        string mFileName;

        /// <summary>
        /// Volume value that IsPurgedData and IsPurgedExternalData compare against.
        /// </summary>
        public static readonly Guid PURGE_VOLUME = new Guid("51F7A443-57D2-4D7B-8A32-2E60CEBE3719");

        static readonly ILog mLog = LogManager.GetLogger("ExternalData");
    }
}
