/*
 * Opens a HiDrive file for download by sending an authenticated HTTPS GET for the entry's id,
 * resuming at a byte offset when one is given. The target stream, offset, request and response are
 * stored in inherited fields before FetchWrite runs. Any exception becomes a false result.
 */
using Files;
using PyCn5xXRXQtoRU5NtuI;
using QrMrFsX73Z7eRclVmPP;
using System.IO;
using System.Net;
using zibfRPbOjSAd2SJYC1m;

namespace HiDrive.Download
{
    class HiDriveFileSource : ContentDownloadBase
    {
        private FileEntry HiDrv;

        public HiDriveFileSource(FileEntry file)
        {
            HiDrv = file;
        }

        public override bool OpenFromOffset(Stream Print, long Seek)
        {
            ResumeAt = Seek;
            fStream = Print;

            aRequest = null;
            aResponse = null;

            // build the request
            try
            {
                aRequest = (HttpWebRequest)WebRequest.Create("https://api.hidrive.strato.com/2.1/file/?pid=" + HiDrv.Id);
                // If GetTree() is not an OAuthToken, the cast gives null and the call throws, so
                // the open fails.
                aRequest.Headers.Add("Authorization", "Bearer " + (HiDrv.GetTree() as OAuthToken).GetCode());

                // set the position in the file
                if (Seek > 0)
                    CryptoAndJsonHelper.AddRangeHeader(Seek, aRequest);

                // open the connection
                aRequest.Method = "GET";
                aRequest.KeepAlive = true;

                aRequest.ReadWriteTimeout = 160000; // 160s
                aRequest.Timeout = 160000; // 160s

                // GetResponse throws on an error status or after the 160-second timeout, and the
                // catch turns that into false.
                aResponse = (HttpWebResponse)aRequest.GetResponse();
                FetchWrite();
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
