/*
 * Copies a cloud file's content into a caller's stream from a given byte offset. DownloadTo builds
 * the content URL from the provider's ApiEndpoint and the item path, adding a versions segment
 * when a version id was given. It passes that URL, a bearer token and the file size to
 * DownloadContent.
 */
namespace CloudFileDownloads
{
    internal class CloudContentDownloader : QrMrFsX73Z7eRclVmPP.ContentDownloadBase
    {
        private Files.FileEntry file;
        private string versionId;

        public CloudContentDownloader
        (Files.FileEntry _file, string _versionID = null)
        {
            file = _file;
            versionId = _versionID;
        }

        public override bool DownloadTo(System.IO.Stream _outStream, long _rangeStart)
        {
            try
            {
                string filePath = (file as eieLN7Zl50qsVw2wHFN.CloudFileInfo).GetItemPath();
                if(!string.IsNullOrEmpty(versionId))
                {
                    filePath += @"/versions/" + versionId;
                }
                string uri = 
                    (file.GetTree() as MhmFUWZNA0cXeWjfs1T.CloudDriveProvider).ApiEndpoint
                    + filePath
                    + "/content";

                var headers 
                    = new System.Collections.Generic.Dictionary<string, string>()
                        {{ @"Authorization", @"Bearer " + 
                            (file.GetTree() as MhmFUWZNA0cXeWjfs1T.CloudDriveProvider).GetAccessToken()}};

                DownloadContent(
                    _outStream, _rangeStart
                    , uri, headers
                    , file.Size
                );
            }catch
            {
                // Every exception, including a null from a failed cast of the file or tree, is
                // reported only as a false result.
                return false;
            }

            return true;
        }
    }
}
