/*
 * Streams a temporary file as HTTP content and deletes the file when the content is disposed.
 */
using System.IO;
using System.Net.Http;

using Codice.Client.BaseCommands;

namespace Codice.Client.Api.Responses {
    public class TempFileStreamContent : StreamContent {
        public TempFileStreamContent(string filePath) : base(File.OpenRead(filePath)) {
            mFilePath = filePath;
        }

        protected override void Dispose(bool disposing) {
            // The base dispose closes the file stream first, so the file is no longer held open
            // when it is deleted.
            base.Dispose(disposing);

            BaseServices.DeleteTmpFile(mFilePath);
        }

        string mFilePath;
    }
}
