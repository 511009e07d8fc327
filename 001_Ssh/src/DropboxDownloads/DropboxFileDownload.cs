/*
 * Downloads one Dropbox file, or a named revision of it, into a caller's stream from the Dropbox
 * content download endpoint. The request arguments go in a JSON header, and the transfer itself,
 * including the starting offset, is handed to the inherited DownloadContent.
 */
using System.IO;
using System.Net;
using Files;
using DropBoxStorage;
using QrMrFsX73Z7eRclVmPP;

namespace DropboxDownloads
{
    internal class DropboxFileDownload : ContentDownloadBase
    {

        private FileEntry file;
        private string revision;

        /// <summary>
        /// revision is optional. When it is null or empty, the file's Id is used as the path.
        /// </summary>
        public DropboxFileDownload(FileEntry file, string revision = null)
        {
            this.file = file;
            this.revision = revision;
        }

        public override bool DownloadTo(System.IO.Stream target, long offset)
        {
            try
            {
                string arg;
                // A revision takes priority over the file Id. For revision abc the header becomes
                // {"path": "rev:abc"}, and ToJsonString supplies the quoted JSON value.
                if (!string.IsNullOrEmpty(this.revision))
                {
                    arg = "{\"path\": " + DropBoxProvider.ToJsonString("rev:" + this.revision) + "}";
                }
                else
                {
                    arg = "{\"path\": " + DropBoxProvider.ToJsonString(this.file.Id) + "}";
                }
                string url = "https://content.dropboxapi.com/2/files/download";
                System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
                // The file must belong to a DropBoxProvider. Otherwise the as cast yields null and
                // this line throws a NullReferenceException.
                dictionary.Add("Authorization", "Bearer " + (file.GetProvider() as DropBoxProvider).GetValidAccessToken());
                dictionary.Add("Dropbox-API-Arg", arg);
                this.DownloadContent(target, offset, url, dictionary, file.Size);
            }
            catch (WebException ex)
            {
                // Only WebException is translated into the provider's Dropbox exception; any other
                // exception passes through unchanged.
                throw DropBoxProvider.ToDropBoxException(ex);
            }
            // Reaching this point means DownloadContent returned without throwing.
            return true;
        }
    }
}
