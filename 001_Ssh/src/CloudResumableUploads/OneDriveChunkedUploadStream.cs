/*
 * Uploads a file to a cloud drive in byte-range chunks through an upload session URL. The
 * constructor picks a chunk size from iYPy5ktE7eu, and if a saved URL exists and the source can
 * seek, asks the server where to resume. BeginUpload creates a session when none is known and
 * opens the first chunk's PUT request. ReadChunkData serves source bytes only up to the current
 * chunk's end, and AdvanceChunk either finishes or sends the next range. A static cache keyed by
 * folder id and mT3y59Khlg4 keeps session URLs, so an earlier session can be deleted when a new
 * one conflicts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Threading;
using System.Globalization;
using System.Web;
using Folders;
using Files;
using MhmFUWZNA0cXeWjfs1T;
using eieLN7Zl50qsVw2wHFN;
using gMMgHMZRr19dFpT55qd;
using WebDavStreams;

namespace CloudResumableUploads
{
    class OneDriveChunkedUploadStream : UploadStreamBase
    {
        FolderEntry folder;
        string accountKey;
        DateTime expirationDate;

        long chunkStart;
        string sessionUrl;
        long chunkEnd;

        /// <summary>
        /// Shared by all instances. An entry is added when a session is created and removed when
        /// the last chunk is reached or the session is deleted.
        /// </summary>
        static Dictionary<string, string> uploadUrlCache = new Dictionary<string, string>();

        /// <summary>
        /// Set once in the constructor and used by StartChunkRequest to size each range.
        /// </summary>
        private readonly long chunkSize;

        public OneDriveChunkedUploadStream(FolderEntry folder, Stream source, string name, long size, DateTime created, DateTime modified, string resumeUrl) : base(source, name, size, created, modified, resumeUrl)
        {
            #region
            // Above 1 GB each chunk is 50 MB, above 512 MB it is 20 MB, and otherwise it is 10 MB.
            // For example, a 600 MB iYPy5ktE7eu is sent as 30 chunks of 20 MB.
            if(this.iYPy5ktE7eu > 1024*1024*1024) // > 1GB
            {
                chunkSize = 50 * 1024 * 1024; // 50 Mb
            }else if(this.iYPy5ktE7eu > 1024*1024*512) // > 500 Mb
            {
                chunkSize = 20*1024*1024; // 20 Mb
            }else
            {
                chunkSize = 10*1024*1024;
            }
            #endregion

            this.folder = folder;
            accountKey = (folder.GetTree() as CloudDriveProvider).aoXyFTtVU3m();
            // Stays at MaxValue until CreateUploadSession reads the server's expiration time.
            this.expirationDate = DateTime.MaxValue;
            #region If part was upload
            // The value read back through GyMy5jOgAU4() is then used as the URL to resume from.
            // When it is empty, the upload starts from byte 0.
            Fwuy5vZNdZT(resumeUrl); // Set last uploaded part
            if(!String.IsNullOrEmpty(GyMy5jOgAU4()))
            {
                try
                {
                    // Resuming needs Seek to move the source to the server's offset. Otherwise the
                    // saved URL is cleared and sessionUrl stays empty, so BeginUpload creates a
                    // fresh session.
                    if(zrdy58lVZ7N.CanSeek)
                    {
                        if(!ResumeFromServer())
                        {
                            Fwuy5vZNdZT("");
                            this.chunkStart = 0;
                        }
                    }else
                    {
                        Fwuy5vZNdZT("");
                        this.chunkStart = 0;
                    }
                }
                catch{}
            }else
            {
                this.chunkStart = 0;
            }
            #endregion
        }
        
        #region Resume an interrupted upload from the next expected range
        /// <summary>
        /// GETs the saved URL and takes the first nextExpectedRanges entry as the offset. For
        /// example, "26214400-" makes the regex capture 26214400. The source is then seeked there
        /// and sessionUrl adopts the saved URL. Any failure returns false, and the constructor
        /// starts over from 0.
        /// </summary>
        private bool ResumeFromServer()
        {
            try
            {
                using(WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string response = client.DownloadString(GyMy5jOgAU4());

                    JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                    json_serializer.MaxJsonLength = int.MaxValue;   
                    var objects = json_serializer.Deserialize<Dictionary<string, object>>(response);

                    string rangeString = ((System.Collections.ArrayList)(objects["nextExpectedRanges"]))[0] as string;
                    Regex regEx = new Regex("(^\\d+)");
                    string tempString = regEx.Match(rangeString).Result("${1}");

                    this.chunkStart = long.Parse(tempString);
                    zrdy58lVZ7N.Seek(this.chunkStart, SeekOrigin.Begin);

                    sessionUrl = GyMy5jOgAU4();

                    return true;
                }
            }
            catch(WebException w)
            {
                using (Stream stream = w.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion


        private bool CreateUploadSession()
        {
            try
            {

                // Asks the server to replace an existing item with the same name, and sends both
                // timestamps in round-trip "o" format.
                string info = "{\"item\": {\"@name.conflictBehavior\": \"replace\" , \"fileSystemInfo\": {\"createdDateTime\" : \"" + miNy5W36PFF.ToString("o") + "\", \"lastModifiedDateTime\" : \"" + EHmy57Mr3iQ.ToString("o") + "\"}}}";

                string path = folder.B7nIGgaoLfI();
                if(path.StartsWith("root"))path = path.Substring(4);
                if(path.StartsWith("/"))path = path.Substring(1);
                if(path.Length > 0)path += @"/";

                // The request URL joins omIyFEprvFV(), mT3y59Khlg4 and me1yFavASh5() with ":/"
                // separators before "createUploadSession". It is POSTed through w6ayFfhrD5B, whose
                // result is indexed by field name below.
                var objects = (folder.GetTree() as CloudDriveProvider).w6ayFfhrD5B((folder as CloudDriveAccount).omIyFEprvFV() + @":/" + mT3y59Khlg4 + @":/" + (folder.GetTree() as CloudDriveProvider).me1yFavASh5() + @"createUploadSession", info, @"POST");
                sessionUrl = (string)objects["uploadUrl"];
                DateTime parsedDate;
                // If parsing fails, parsedDate keeps default(DateTime), so expirationDate becomes
                // DateTime.MinValue. RoundtripKind keeps the UTC kind of a "Z" timestamp.
                DateTime.TryParse((string)objects["expirationDateTime"], null, DateTimeStyles.RoundtripKind, out parsedDate);
                expirationDate = parsedDate;
                Fwuy5vZNdZT(sessionUrl); // Save last uploaded part

                uploadUrlCache[string.Concat(folder.Id, @":/", mT3y59Khlg4)] = sessionUrl;
            }
            catch(WebException ex)
            {
                // Conflict
                string key = folder.Id + @":/" + mT3y59Khlg4;
                // On a 409 with a cached session for this key, a successful delete removes that
                // key, so the retry cannot loop. A second 409 falls through to the rethrow.
                if(ex.Message.Contains("409") && uploadUrlCache.ContainsKey(key) && DeleteUploadSession(uploadUrlCache[key]))
                {
                    return CreateUploadSession();
                }

                using (Stream stream = ex.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                    }
                }
                // Other WebExceptions reach BeginUpload's caller, while non-web exceptions only
                // return false.
                throw;
            }
            catch
            {
                return false;
            }
            
            return true;
        }
        
        public override bool BeginUpload()
        {
            // A resumed upload already has sessionUrl, so no session is created and the first
            // request starts at the resumed chunkStart.
            if(String.IsNullOrEmpty(sessionUrl))
            {
                if(!CreateUploadSession())
                {
                    return false;
                }
            }
            return StartChunkRequest();
        }

        private bool StartChunkRequest()
        {
            // Cleared first so that a failure below leaves no stale request or stream from the
            // previous chunk.
            xKYy53XSU2f = null;
            iEhy5JukiOf = null;
            

            try
            {
                // With 10 MB chunks and an iYPy5ktE7eu of 15000000, the second chunk spans
                // 10485760 to 20971519. That end is clamped to 14999999, giving 4514240 bytes.
                chunkEnd = chunkStart + chunkSize-1;

                if(chunkEnd > iYPy5ktE7eu-1)
                {
                    chunkEnd = iYPy5ktE7eu-1;
                }
                #region প্রস্তুতি
                gcvy5V55hn0 = chunkStart; // Start position of part in file
                // Both start equal. ReadChunkData advances GHpy5hV7usB and stops when it passes
                // chunkEnd.
                GHpy5hV7usB = chunkStart; // Position of part in stream

                Uri uri = new Uri(sessionUrl);
                System.Net.ServicePoint spPoint = ServicePointManager.FindServicePoint(uri);
                // Turning off Expect100Continue sends the body at once instead of waiting for a
                // 100 Continue reply.
                spPoint.Expect100Continue = false;

                // Tokens found in the query are moved into headers: they are stripped from the URL
                // and sent as a bearer Authorization header and as X-PROOF_TOKEN. Only the
                // "&name=value" form is removed from the URL.
                NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
                string proofToken = queryParams["prooftoken"];
                string accessToken = queryParams["access_token"];

                string newPath = sessionUrl;
                if(!String.IsNullOrEmpty(proofToken))newPath = newPath.Replace("&prooftoken=" + proofToken, "");
                if(!String.IsNullOrEmpty(accessToken))newPath = newPath.Replace("&access_token=" + accessToken, "");

                xKYy53XSU2f = (HttpWebRequest)HttpWebRequest.Create(newPath);
                if(!String.IsNullOrEmpty(accessToken))xKYy53XSU2f.Headers.Add("Authorization", "bearer " + accessToken);
                if(!String.IsNullOrEmpty(proofToken))xKYy53XSU2f.Headers.Add("X-PROOF_TOKEN", proofToken);

                // ContentLength equals the chunk's byte count. The Content-Range header has the
                // form "bytes 10485760-14999999/15000000".
                xKYy53XSU2f.ContentLength = chunkEnd - chunkStart + 1;
                xKYy53XSU2f.Headers.Add("Content-Range", "bytes " + (chunkStart).ToString() + "-" + (chunkEnd).ToString() + "/" + this.iYPy5ktE7eu.ToString());
                xKYy53XSU2f.Method = "PUT";
                xKYy53XSU2f.KeepAlive = true;

                xKYy53XSU2f.ReadWriteTimeout = 260000;
                xKYy53XSU2f.Timeout = 24*60*60*1000;
                // With buffering off and ContentLength set, the body streams directly, so the
                // bytes written must total exactly ContentLength.
                xKYy53XSU2f.AllowWriteStreamBuffering = false;

                iEhy5JukiOf = xKYy53XSU2f.GetRequestStream();
                #endregion
                OmCy5tCnS09();
            }catch
            {
                return false;
            }

            return true;
        }
        
        protected override int ReadChunkData()
        {
            // Reads at most 40 KB into ohNy5u8uFo7 and never past chunkEnd, returning 0 once the
            // chunk is complete. The (int) cast runs only when left is at most 40960, so it always
            // fits.
            long left = chunkEnd - GHpy5hV7usB + 1; 
            if(left > 0)
            {   
                int read = zrdy58lVZ7N.Read(ohNy5u8uFo7, 0, left > 40*1024 ? 40*1024 : (int)left);
                GHpy5hV7usB += read;
                return read;
            }else
            {
                return 0;
            }
        }

        protected override bool ProcessUploadResponse(string response)
        {
            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            json_serializer.MaxJsonLength = int.MaxValue;   
            // The JSON reply becomes a CloudFileInfo, which replaces any same-name entry in the
            // folder's cached file list. The update holds a lock on that list.
            var objects = json_serializer.Deserialize<Dictionary<string, object>>(response);

            CloudFileInfo newFile = new CloudFileInfo(objects, this.folder);

            #region Update cached file list
            if(this.folder.GetFiles() != null)
            {
                lock(this.folder.GetFiles())
                {
                    // If file was in cache, then remove it
                    var removeFile = this.folder.GetFiles().Find(file => file.Name == newFile.Name);
                    if(removeFile != null)
                    {
                        this.folder.GetFiles().Remove(removeFile);
                    }

                    // Add new uploading file
                    this.folder.GetFiles().Add(newFile);
                }
            }
            #endregion

            n0Hy5ZPMyNf(false); 
		    return true;
        }

        /// <summary>
        /// Returns the regex replacement for the first match, or "" when nothing matches. For
        /// example, {"code": "invalidRange"} with the code pattern yields invalidRange.
        /// </summary>
        internal static string ExtractJsonValue(string response, string sPattern, string replace)
        {
            Regex re = new Regex(sPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match ma = re.Match(response);
            if(ma.Success)
            {
                return ma.Result(replace);
            }else
            {
                return "";
            }
        }

        protected override void HandleErrorResponse(string response, WebResponse webResponse)
        {
            base.HandleErrorResponse(response, webResponse);

            // The [^"]+ capture ends at the first quote, so a value containing an escaped quote is
            // cut short.
            string error = ExtractJsonValue(response, @"""code"":\s*""([^""]+)", @"${1}");
            string message = ExtractJsonValue(response, @"""message"":\s*""([^""]+)", @"${1}");
            
            // Throws only when a code was found. Otherwise the base handling stands alone.
            if(error.Length > 0)
            {
                throw new Exception(error + ": " + message);
            }
        }

        protected override void AdvanceChunk()
        {
            try
            {
                // The next chunk starts right after the last one. Once chunkStart reaches
                // iYPy5ktE7eu, every byte has been sent.
                chunkStart = chunkEnd + 1;
                if(chunkStart >= iYPy5ktE7eu)
                {
                    // Drop the cached upload URL of this file
                    if(uploadUrlCache.ContainsKey(folder.Id + @":/" + mT3y59Khlg4))
                    {
                        uploadUrlCache.Remove(folder.Id + @":/" + mT3y59Khlg4);
                    }

                    // Finishing the last chunk is left to the base implementation, which
                    // ProcessUploadResponse then serves.
                    base.AdvanceChunk();
                }else
                {
                    #region // just waiting response and forget about it
                    WebResponse response = null;
                    try
                    {
                        // Closing the request stream completes the chunk's body. The intermediate
                        // reply is read and discarded, and then the next range's request is
                        // opened.
                        iEhy5JukiOf.Close();
                        response = xKYy53XSU2f.GetResponse();
                        Stream responseStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(responseStream);
                        reader.ReadToEnd();
                        response.Close();
                        reader.Close();
                        responseStream.Close();
                        if(!this.StartChunkRequest())
                        {
                            RIvIG8oCcGG(new Exception("chunk error"));
                        }
                        return;
                    }
                    catch(WebException w)
                    {
                        // The session and saved URL are forgotten, so a later attempt starts from
                        // byte 0 with a new session. An exception thrown by HandleErrorResponse,
                        // or the rethrown WebException, reaches the outer catch and goes to
                        // RIvIG8oCcGG.
                        sessionUrl = string.Empty;
                        chunkStart = 0;
                        this.Fwuy5vZNdZT(string.Empty);
                        if (w.Response != null)
                        using (Stream stream = w.Response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                string response1 = reader.ReadToEnd();
                                HandleErrorResponse(response1, w.Response);
                                Console.WriteLine(response1);
                            }
                        }

                        throw;
                    }
                    #endregion
                }
            }catch(Exception ex)
            {
                RIvIG8oCcGG(ex);
            }
        }

        #region If there are only one part of file, then you have to delete it and upload another one again
        /// <summary>
        /// Sends DELETE to the given URL with the provider's bearer token. On success it removes
        /// this file's cache entry, whichever URL it held, and it returns false on any error.
        /// </summary>
        private bool DeleteUploadSession(string uploadUrl)
        {
            try
            {
                using(WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Authorization", @"Bearer " + (folder.GetTree() as CloudDriveProvider).GetAccessToken());
                    client.UploadString(uploadUrl, @"DELETE", "");
                    #region Clean cache
                    if(uploadUrlCache.ContainsKey(folder.Id + @":/" + mT3y59Khlg4))
                    {
                        uploadUrlCache.Remove(folder.Id + @":/" + mT3y59Khlg4);
                    }
                    #endregion
                    return true;
                }
            }catch
            {
                return false;
            }
        }
        #endregion

        public override void OnClose() // Uploading cancel
	    {
            // A seekable source keeps its session for the constructor's resume path. A
            // non-seekable one cannot resume, so its session is deleted.
            if(!zrdy58lVZ7N.CanSeek)
            {
                DeleteUploadSession(sessionUrl);
            }

            base.OnClose();
	    }
    }
}
