/*
 * Loads a license from a file or byte array in which the first 40 bytes are a DSA signature and
 * the rest is a TripleDES-encrypted XML serialization of LicenseData. Both entry points split the
 * bytes and hand them to DoReadLicenseData. It can check the signature against an MD5 hash of the
 * still-encrypted payload, then decrypts with the fixed key and IV, deserializes, and shifts the
 * stored dates to local time. Failures along the way are logged and returned as null rather than
 * thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Codice.CM.Common;

using Codice.LogWrapper;

namespace Codice.CM.License
{
    public static class LicenseReader
    {
        /// <summary>
        /// Verifies the signature; null on any failure.
        /// </summary>
        public static LicenseData ReadLicenseData(string LicenseFile)
        {
            return ReadLicenseData(LicenseFile, true);
        }

        /// <summary>
        /// The file holds the 40-byte signature followed by the encrypted payload, so a 1000-byte
        /// file gives 960 payload bytes. In a file shorter than the signature the payload size goes
        /// negative, the allocation throws, and the catch logs it and returns null.
        /// </summary>
        public static LicenseData ReadLicenseData(string LicenseFile, bool bVerifySignature)
        {
            try
            {
                byte[] licensecrypted, signature;
                using (FileStream fs = new FileStream(LicenseFile, FileMode.Open, FileAccess.Read))
                {
                    signature = new byte[SIGNATURE_LEN];
                    fs.Read(signature, 0, SIGNATURE_LEN);

                    licensecrypted = new byte[fs.Length - SIGNATURE_LEN];
                    fs.Read(licensecrypted, 0, licensecrypted.Length);
                }

                return DoReadLicenseData(licensecrypted, signature, bVerifySignature);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error reading the license from a file: {0}",
                    e.Message);
                mLog.DebugFormat("Stack trace: {0}{1}", Environment.NewLine, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Requires at least one payload byte after the signature; the split matches the file
        /// layout, signature first.
        /// </summary>
        public static LicenseData ReadLicenseData(byte[] licensedata, bool bVerifySignature)
        {
            if (licensedata == null || licensedata.Length <= SIGNATURE_LEN)
            {
                mLog.Error("License could not be read from an incorrect byte array.");
                return null;
            }

            byte[] signature = new byte[SIGNATURE_LEN];
            byte[] licensecrypted = new byte[licensedata.Length - SIGNATURE_LEN];
            Array.Copy(licensedata, signature, SIGNATURE_LEN);
            Array.Copy(licensedata, SIGNATURE_LEN, licensecrypted, 0, licensecrypted.Length);

            return DoReadLicenseData(licensecrypted, signature, bVerifySignature);
        }

        /// <summary>
        /// The signature is checked over the encrypted bytes before any decryption, so a failed
        /// check returns null without decrypting, and passing false skips the check. Exceptions
        /// from key parsing, decryption, padding or XML parsing all reach the catch and yield null.
        /// </summary>
        private static LicenseData DoReadLicenseData(
            byte[] licensecrypted, byte[] signature, bool bVerifySignature)
        {
            try
            {
                if (bVerifySignature)
                {
                    if (!VerifySignature(licensecrypted, signature))
                        return null;
                }

                byte[] licenseBin = Decrypt(licensecrypted, GetKey(), GetIV());

                if (licenseBin == null)
                    return null;

                using (MemoryStream stream = new MemoryStream(licenseBin))
                {
                    XmlSerializer serialiser = new XmlSerializer(typeof(LicenseData));
                    LicenseData license = (LicenseData)serialiser.Deserialize(stream);

                    // Stored dates are shifted to the reader's local time before the license is
                    // handed out.
                    ConvertLicenseToLocalTime(license);

                    return license;
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error reading the license: {0}",
                    e.Message);

                mLog.DebugFormat("Stack trace: {0}{1}", Environment.NewLine, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// UTF-8 bytes of the fixed key string; their count sets the TripleDES key size in Decrypt.
        /// </summary>
        public static byte[] GetKey()
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(CRIPT_KEY);
        }

        public static byte[] GetIV()
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(CRIPT_IV);
        }

        public static string LICENSE_FILE = "plasticd.lic";

        /// <summary>
        /// A DSA signature over a 20-byte hash is two 20-byte values, hence 40 bytes.
        /// </summary>
        private static int SIGNATURE_LEN = 40;

        private static string CRIPT_KEY = "KEY_PLACEHOLDER_24_CHARS";
        private static string CRIPT_IV = "IV_PLHDR";

        private static string PUBLIC_SIGN_KEY =
              "<DSAKeyValue>"
            + "<P>nbIYMB1HO2KjcSwFp96gvtlUt6VnR/ecdEB53CyQGKL7FQJgAV27fEucv0iQQpST1Wmz"
            + "OAyU9rb89Ni3qHsxW/cc8bgJiqeskbvI1Bxxzi3rBnfW9+Zvn0pKDsCQK7pm5zPkjTGvEd1Y"
            + "XNgOYufk/l2UPuJOcdneTNxrPsuWDEU=</P>"
            + "<Q>7+N1AhnH1evS8exdhUIwICq6Hu8=</Q>"
            + "<G>JtOIK/kPDttUiNRYF02Iu4CGQQYQ4/poi3nkPoIuFKHJl6Si+xEMphlZCfno3Ie0Rfxb"
            + "h+ePeaO/p4mZVe+dugBTM/DyyGPNYi+ViWqC3c7jyjVpC7NkYlM6hnX5WWZZckjCjfGs"
            + "aNC4ZUwY8e0xq9VZwLDGkfGIakU61MBCAhw=</G>"
            + "<Y>Zk9DNl+NihR/VfH6Rscl0dngbcje24BrzbBjDDJwtJQWe4npobBpTMT4tbjYaGuOKDGV"
            + "0sWRR2PqOcMDzozxZddt8XK/6dtUP2HvQgLISXKmAAoxqt9LdpmBK8tE2eigOmFO49xr"
            + "buqD+4mKLCiGkmf0tgaLU7pqVV/g5RKEsgo=</Y>"
            + "<J>qElyw2B37UGgrGh2JjWy1zxuomS73iR3JHeCeJmJrYX2qEDDx1TqwQk0hpokEJfu6Hfe"
            + "UaTe7yGbVT8y2iuVVnyLBmwy1Mh/q3oUoP3czXbkp2ZCx6Qyatv5JLTSkSsS10cN7gOF"
            + "SysP6ff8</J>"
            + "<Seed>iS53So+twisgy/tCZEvaRpGVzQE=</Seed>"
            + "<PgenCounter>Ahg=</PgenCounter>"
            + "</DSAKeyValue>";

        private static readonly ILog mLog = LogManager.GetLogger("LicenseReader");

        /// <summary>
        /// MD5 yields 16 bytes. They are copied into a 20-byte array whose last four bytes stay
        /// zero, the hash length the SHA1 DSA check below accepts.
        /// </summary>
        static byte[] SignatureHash(byte[] data)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            data = md5.ComputeHash(data);
            byte[] data2 = new byte[20];
            data.CopyTo(data2, 0);
            return data2;
        }

        static bool VerifySignature(byte[] data, byte[] signature)
        {
            byte[] hash = SignatureHash(data);
            return CheckSignature(hash, signature, PUBLIC_SIGN_KEY);
        }

        /// <summary>
        /// Builds a provider from the parsed key and passes only its public parameters to
        /// DSAVerifyHash, which builds its own provider from them.
        /// </summary>
        static bool CheckSignature(byte[] content, byte[] signature, string key)
        {
            DSACryptoServiceProvider dSA = new DSACryptoServiceProvider();
            dSA.ImportParameters(GetDsaParametersFromKey(key));
            return DSAVerifyHash(
                content, signature, dSA.ExportParameters(false), "SHA1");
        }

        /// <summary>
        /// The root must be DSAKeyValue, and each child must be one of the known parameter names or
        /// an exception is thrown, which makes the read return null. PgenCounter and Counter both
        /// fill the counter; the other parameters are Base64 byte arrays.
        /// </summary>
        static DSAParameters GetDsaParametersFromKey(string key)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(key);

            if (!xmlDoc.DocumentElement.Name.Equals("DSAKeyValue"))
                throw new Exception("Invalid DSA Key");

            DSAParameters dsaKeyInfo = new DSAParameters();
            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "PgenCounter":
                    case "Counter":
                        dsaKeyInfo.Counter = ConvertByteArrayToInt(
                            Convert.FromBase64String(node.InnerText));
                        break;
                    case "G":
                        dsaKeyInfo.G = Convert.FromBase64String(node.InnerText);
                        break;
                    case "J":
                        dsaKeyInfo.J = Convert.FromBase64String(node.InnerText);
                        break;
                    case "P":
                        dsaKeyInfo.P = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Q":
                        dsaKeyInfo.Q = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Seed":
                        dsaKeyInfo.Seed = Convert.FromBase64String(node.InnerText);
                        break;
                    case "X":
                        dsaKeyInfo.X = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Y":
                        dsaKeyInfo.Y = Convert.FromBase64String(node.InnerText);
                        break;
                    default:
                        throw new Exception("Invalid DSA Key");
                }
            }
            return dsaKeyInfo;
        }

        /// <summary>
        /// Reads the bytes as a big-endian number, so {1, 2} gives 1*256 + 2 = 258.
        /// </summary>
        static private int ConvertByteArrayToInt(byte[] input)
        {
            int i = 0;
            for (int j = 0; j < input.Length; j++)
            {
                i *= 256;
                i += input[j];
            }
            return i;
        }

        /// <summary>
        /// Key size is set from the key length before the key itself, so 16 bytes give 128 bits.
        /// Disposing the CryptoStream writes the final block and checks padding, so the output is
        /// read only after the inner using ends, and ToArray still works on the closed memory
        /// stream. Bad padding throws into DoReadLicenseData's catch.
        /// </summary>
        static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (MemoryStream output = new MemoryStream())
            {
                SymmetricAlgorithm des = TripleDES.Create();
                des.KeySize = key.Length * 8;
                des.Key = key;
                des.IV = iv;
                ICryptoTransform transform = des.CreateDecryptor();
                using (CryptoStream cryptStream = new CryptoStream(
                    output, transform, CryptoStreamMode.Write))
                {
                    cryptStream.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// A CryptographicException is reported as a failed verification; other exceptions reach
        /// the caller.
        /// </summary>
        static bool DSAVerifyHash(
            byte[] HashValue, byte[] SignedHashValue,
            DSAParameters DSAKeyInfo, string HashAlg)
        {
            try
            {
                DSACryptoServiceProvider dsaProvider = new DSACryptoServiceProvider();
                dsaProvider.ImportParameters(DSAKeyInfo);
                DSASignatureDeformatter DSADeformatter = new DSASignatureDeformatter(dsaProvider);
                DSADeformatter.SetHashAlgorithm(HashAlg);
                return DSADeformatter.VerifySignature(HashValue, SignedHashValue);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        static void ConvertLicenseToLocalTime(LicenseData licenseData)
        {
            licenseData.GenerationDate = ConvertDateToLocalTime(licenseData.GenerationDate);
            licenseData.ExpirationDate = ConvertDateToLocalTime(licenseData.ExpirationDate);
        }

        /// <summary>
        /// MinValue and MaxValue pass through unchanged, so a license storing either extreme still
        /// compares equal to it after loading; other dates go through ToLocalTime.
        /// </summary>
        static DateTime ConvertDateToLocalTime(DateTime date)
        {
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return date;

            return date.ToLocalTime();
        }
    }
}
