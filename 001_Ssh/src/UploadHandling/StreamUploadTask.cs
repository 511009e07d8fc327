/*
 * Uploads a stream to Baidu PCS as one multipart/form-data POST that overwrites any file with the
 * same path. StartUpload, or UploadMultipart, opens the request, writes the opening boundary and
 * the file-part header, and then hands off to the base class's UploadContent for the body.
 * WriteClosingBoundary appends the terminating boundary, and HandleUploadResponse turns the
 * returned JSON into a file entry in the parent's cached list. The boundary field links these
 * steps, since the closing boundary must match the one chosen at the start.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using BaiduDrive;

namespace UploadHandling
{
    class StreamUploadTask : WebDavStreams.UploadStreamBase
    {
        /// <summary>
        /// parentFolder's Id serves as the remote directory path, and its tree is cast to
        /// BaiduAccount to get the access token.
        /// </summary>
        Folders.FolderEntry parentFolder;
        string boundary;

        public StreamUploadTask(Folders.FolderEntry folder, System.IO.Stream content, string fileName, long fileSize, DateTime created, DateTime lastMod) 
            : base(content, fileName, fileSize, created, lastMod, "")
        {
            parentFolder = folder;
        }

        //http://developer.baidu.com/wiki/index.php?title=docs/pcs/rest/file_data_apis_list
        public bool UploadMultipart()
        {
            // Sends the same request as StartUpload, but first buffers four form fields in a
            // MemoryStream (method, ondup, path and access_token), each preceded by an opening
            // boundary, and sends them ahead of the file part.
            request = null;
            requestStream = null;

            try
            {
                string fileName = uploadFileName;
                String dirs = "method=upload&ondup=overwrite&path=" + HttpUtility.UrlEncode(parentFolder.Id) + "%2f" + HttpUtility.UrlEncode(fileName) + "&access_token=" +
                ((BaiduAccount)parentFolder.GetTree()).GetAccessToken();

                String dataUrl = "https://c.pcs.baidu.com/rest/2.0/pcs/file?" + dirs;

                var data = new System.Collections.Specialized.NameValueCollection();
                data.Add("method", "upload");
                data.Add("ondup", "overwrite");  //overwrite or newcopy
                data.Add("path", HttpUtility.UrlEncode(parentFolder.Id) + "%2f" + fileName);
                data.Add("access_token", ((BaiduAccount)parentFolder.GetTree()).GetAccessToken());

                const string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                // The boundary comes from the current tick count in hex and is kept in the field
                // so that WriteClosingBoundary can repeat it.
                this.boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                // Write the boundary Start to the internal buffer
                byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" + "Content-Type: {2}\r\n\r\n";
                const string newFileMimeType = "application/octet-stream";

                var header = string.Format(headerTemplate, "file", fileName, newFileMimeType);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                var outputStream = new System.IO.MemoryStream();

                foreach (string key in data.Keys)
                {
                    outputStream.Write(boundarybytes, 0, boundarybytes.Length);
                    var formitem = string.Format(formdataTemplate, key, data[key]);
                    var formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    outputStream.Write(formitembytes, 0, formitembytes.Length);
                }

                Uri address = new Uri(dataUrl);

                // With Expect: 100-continue turned off for this host, the body is sent at once
                // instead of waiting for an interim server reply.
                System.Net.ServicePointManager.FindServicePoint(address).Expect100Continue = false;

                request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address);
                // With buffering off, the body streams straight out, so ContentLength must be
                // exact.
                request.AllowWriteStreamBuffering = false;
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.KeepAlive = true;
                // ReadWriteTimeout allows 260 seconds for each read or write; Timeout allows 24
                // hours for the whole request.
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
                // The length counts the buffered form fields, the opening boundary, the part
                // header, the body and the closing boundary. The closing boundary is two bytes
                // longer than boundarybytes because of its trailing "--"; any mismatch breaks the
                // request.
                request.ContentLength = this.uploadLength + boundarybytes.Length + headerbytes.Length + boundarybytes.Length + 2 + outputStream.Length;

                requestStream = request.GetRequestStream();
                requestStream.Write(outputStream.ToArray(), 0, (int)outputStream.Length);
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                requestStream.Write(headerbytes, 0, headerbytes.Length);
                UploadContent();
             }
             catch
             {
                 return false;
             }

            return true;

        }

        /// <summary>
        /// Opens the upload request without form fields: only the opening boundary and the
        /// file-part header come before the body, which UploadContent then writes.
        /// </summary>
        public override bool StartUpload()
        {
            request = null;
            requestStream = null;

            try
            {
                String dirs = "method=upload&ondup=overwrite&path=" + HttpUtility.UrlEncode(parentFolder.Id) + "%2f" + HttpUtility.UrlEncode(uploadFileName) + "&access_token=" +
                ((BaiduAccount)parentFolder.GetTree()).GetAccessToken();

                String dataUrl = "https://c.pcs.baidu.com/rest/2.0/pcs/file?" + dirs;

                const string newFileMimeType = "application/x-msdownload";
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" + "Content-Type: {2}\r\n\r\n";

                this.boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                var header = string.Format(headerTemplate, "file", uploadFileName, newFileMimeType);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

                Uri address = new Uri(dataUrl);
                System.Net.ServicePointManager.FindServicePoint(address).Expect100Continue = false;

                request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address);
                request.AllowWriteStreamBuffering = false;
                request.Accept = "*/*";    
                request.Headers.Add("Accept-Language", "es-ES,es;q=0.8,en-US;q=0.5,en;q=0.3");
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64; rv:33.0) Gecko/20100101 Firefox/33.0";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.KeepAlive = true;
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
                // For example, the 27-dash prefix plus 15 hex digits makes a 42-character
                // boundary, so boundarybytes is 48 bytes and the closing boundary is 50. A
                // 1000-byte file with a 100-byte header then needs 1000+48+100+48+2 = 1198.
                request.ContentLength = this.uploadLength + boundarybytes.Length + headerbytes.Length + boundarybytes.Length + 2;

                requestStream = request.GetRequestStream();
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                requestStream.Write(headerbytes, 0, headerbytes.Length);
                UploadContent();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the final boundary, which is the opening boundary with a trailing "--", before
        /// the base class finishes the request.
        /// </summary>
        protected override void WriteClosingBoundary()
        {
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            base.WriteClosingBoundary();
        }

        /// <summary>
        /// Parses the upload reply into a BaiduPanFile. When the parent has a loaded file list, it
        /// replaces any entry with the same name while holding a lock on that list. A parent
        /// without a loaded list is left untouched, and UploadedBytes(false) runs in both cases.
        /// </summary>
        protected override bool HandleUploadResponse(string result_json)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            var jsonBmeta = serializer.Deserialize<Dictionary<string, object>>(result_json);

            if (parentFolder.GetFiles() != null)
            {
                var newFile = new
                    BaiduPan.Files.BaiduPanFile(jsonBmeta, parentFolder);

                lock (parentFolder.GetFiles())
                {
                    Files.FileEntry foundFile = parentFolder.GetFiles().Find(delegate(Files.FileEntry file)
                    {
                        return (file.Name == newFile.Name);
                    }
                    );

                    if (foundFile != null)
                        parentFolder.GetFiles().Remove(foundFile);

                    parentFolder.GetFiles().Add(newFile);
                }
            }

            UploadedBytes(false);

            return true;
        }

    }
}
