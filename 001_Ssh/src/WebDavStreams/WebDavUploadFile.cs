/*
 * Uploads one file to a WebDav server with a single HTTP PUT of known length. PrepareUpload first
 * sends a small authenticated request so that credentials are in place. It then opens the PUT's
 * request stream and calls startTask from the base class. It returns false when any step of
 * opening the request throws.
 */
using System;
using System.Net;
using System.IO;
using Folders;
using WebDavPlugin;

namespace WebDavStreams
{
    internal class WebDavUploadFile : UploadStreamBase
    {
        FolderEntry parent;
        public WebDavUploadFile(FolderEntry parent, System.IO.Stream fs, string fname, long fsize, System.DateTime ctime, System.DateTime mtime)
            : base(fs, fname, fsize, ctime, mtime, "")
        {

            this.parent = parent;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC with the fraction dropped, so 100.9 seconds after the
        /// epoch gives 100.
        /// </summary>
        private static long UnixTimeStamp(DateTime time)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return System.Convert.ToInt64(Math.Truncate((time.ToUniversalTime() - epoch).TotalSeconds));
        }

        public override bool PrepareUpload()
        {
            _httpRQ = null;
            _apiRequestStream = null;
            string url;
            try
            {
                url = (parent.GetTree() as WebDavProviderBase).Server + parent.Id + Uri.EscapeDataString(mFileName);
                try
                {
                    // A HEAD to the server root primes PreAuthenticate so that the unbuffered PUT
                    // sends credentials at once, because a body written without buffering cannot
                    // be resent after an authentication challenge. On a WebException, a PROPFIND
                    // on the folder is tried instead, and failures of both are ignored.
                    _httpRQ = (HttpWebRequest)WebRequest.Create((parent.GetTree() as WebDavProviderBase).Server + "/");
                    _httpRQ.Credentials = ((parent.GetTree() as WebDavProviderBase)).GetCredential();

                    _httpRQ.PreAuthenticate = true;
                    _httpRQ.Method = "HEAD";
                    _httpRQ.Accept = "*/*";
                    _httpRQ.Timeout = 10000;

                    _httpRQ.KeepAlive = true;

                    using (var resp = (HttpWebResponse)_httpRQ.GetResponse())
                    {
                        resp.Close();
                    }
                }
                catch (WebException)
                {
                    try
                    {
                        _httpRQ = (HttpWebRequest)WebRequest.Create((parent.GetTree() as WebDavProviderBase).Server + parent.Id);
                        _httpRQ.Credentials = ((parent.GetTree() as WebDavProviderBase)).GetCredential();

                        _httpRQ.PreAuthenticate = true;
                        _httpRQ.Method = "PROPFIND";
                        _httpRQ.Accept = "*/*";
                        _httpRQ.Timeout = 10000;

                        _httpRQ.KeepAlive = true;

                        using (var resp = (HttpWebResponse)_httpRQ.GetResponse())
                        {
                            resp.Close();
                        }
                    }
                    catch { }
                }
                catch
                {

                }

                // The bytes written must match ContentLength (mFileSize) because the body is
                // neither chunked nor buffered. The timeout is 24 hours, and each read or write
                // may take up to 260 seconds.
                _httpRQ = (HttpWebRequest)WebRequest.Create(url);
                _httpRQ.Credentials = ((parent.GetTree() as WebDavProviderBase)).GetCredential();

                _httpRQ.Method = "PUT";
                _httpRQ.PreAuthenticate = true;
                _httpRQ.KeepAlive = true;
                _httpRQ.ReadWriteTimeout = 260000;
                _httpRQ.Timeout = 86400000;
                _httpRQ.ContentLength = mFileSize;
                _httpRQ.SendChunked = false;
                _httpRQ.AllowWriteStreamBuffering = false;

                _httpRQ.Headers.Add("Overwrite", "T");
                // Overwrite T replaces an existing file, and X-OC-MTIME carries the modification
                // time as Unix seconds.
                _httpRQ.Headers.Add("X-OC-MTIME", UnixTimeStamp(mModified).ToString());
                _httpRQ.Accept = "*/*";
                _httpRQ.ContentType = "application/binary";

                _apiRequestStream = _httpRQ.GetRequestStream();

                startTask();
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
