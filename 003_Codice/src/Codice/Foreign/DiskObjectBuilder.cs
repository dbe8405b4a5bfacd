/*
 * Writes one Git object of any size to a temporary file while hashing it, then moves the file into
 * the objects folder under its SHA-1. Calls must follow this order: Initialize, WriteHeader,
 * WriteData any number of times, WriteObject, then Finish. The hash and compression stream are
 * instance state, so only one object can be in progress at a time.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using LibGit2Sharp;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    public class DiskObjectBuilder
    {
        public DiskObjectBuilder(IObjectBuilderStreamAdapter adapter, string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal void Initialize()
        {
            mTmpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            mShaProvider.Initialize();
        }

        internal void WriteHeader(GitObjectType type, long length)
        {
            // CreateNew throws if the path already exists; the GUID path from Initialize keeps
            // each object's file separate.
            Stream stream = new FileStream(mTmpPath, FileMode.CreateNew);
            stream = mStreamAdapter.PrepareStreamForHeader(stream);

            GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);

            mDeflaterStream = mStreamAdapter.PrepareStreamForData(stream);
        }

        internal void WriteData(byte[] buffer, int length)
        {
            GitObjectWriter.WriteData(buffer, length, mDeflaterStream, mShaProvider);
        }

        internal void Finish()
        {
            if (mDeflaterStream != null)
                mDeflaterStream.Close();
        }

        internal ObjectId WriteObject()
        {
            // The hash covers the header and data exactly as they were passed in, before
            // compression.
            mShaProvider.TransformFinalBlock(new byte[0], 0, 0);
            var shaObjectId = new ObjectId(mShaProvider.Hash);
            // Closing flushes the remaining compressed bytes, so the temporary file is complete
            // before it is moved.
            mDeflaterStream.Close();

            string finalObjectPath;
            if (!GitObjectWriter.TryGetFinalOutputPath(
                    shaObjectId.Sha, mOutputFolder, out finalObjectPath))
            {
                // An object with this id is already stored, so the temporary copy is discarded and
                // the existing one is kept.
                File.Delete(mTmpPath);
                return shaObjectId;
            }

            File.Move(mTmpPath, finalObjectPath);

            return shaObjectId;
        }

        DeflaterOutputStream mDeflaterStream;
        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();
        IObjectBuilderStreamAdapter mStreamAdapter;
        string mOutputFolder;
        string mTmpPath;
    }
}
