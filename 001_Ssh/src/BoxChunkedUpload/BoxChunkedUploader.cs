/*
 * Uploads a stream to a Box folder through a chunked upload session, either as a new file or as a
 * new version of a same-named file already in the folder. Run either resumes the session named by
 * the stored upload id, by reloading its part size, id and uploaded parts, or sends an OPTIONS
 * preflight and opens a new session. uploadnextsession then starts UploadPart workers at offsets
 * not yet done. Each worker's completion event records its part and starts the next one, until
 * nothing is left and the session is committed with a whole-file SHA-1. The handlers list, bplist,
 * paused and error_set are shared with those event callbacks and are guarded by lock(this).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using aCj3CgXZ4cAT5iluQ61;
using Files;
using Folders;
using GQNpRrpZLs1M7ddyNDu;
using my6YGgp3f97n2e1tlEn;
using NQmfHaXzii5nkhVQVfr;
using OAcr09pXstqCK9RZo5S;
using PyCn5xXRXQtoRU5NtuI;
using qfZVtipFvY85rvKUjW5;
using SLe1JWXNxTXwe7IclZN;
using T8OawRpvsulJOntvWUU;
using YtuIxIpH3sWvqAkZsji;

namespace BoxChunkedUpload
{
    class BoxChunkedUploader : UploadOperation
    {
        /// <summary>
        /// Target folder; it also supplies the API client through GetTree and holds the cached file
        /// list that is updated after commit.
        /// </summary>
        FolderEntry apisite;
        /// <summary>
        /// Parts the server already holds; their offsets are skipped when choosing the next part,
        /// and their sizes count toward reported progress.
        /// </summary>
        PartTracker bplist;
        /// <summary>
        /// Part length in bytes, taken from the server's session response; it stays zero until a
        /// session is opened or resumed.
        /// </summary>
        long part_size = 0;
        string session_id = "";
        /// <summary>
        /// Cap on concurrent parts; each uploadnextsession call overwrites it with the client's
        /// GetMaxConnections.
        /// </summary>
        int max_connections = 5;
        /// <summary>
        /// error_set keeps a later cancellation from being reported once an error has been
        /// reported; paused stops new parts from being started.
        /// </summary>
        bool error_set = false, paused = false;

        /// <summary>
        /// Parts that are currently uploading; each one is removed in its completion handler.
        /// </summary>
        List<UploadPart> handlers = new List<UploadPart>();

        /// <summary>
        /// When resuming, the upload id passed in is a previous session id, and Run treats a
        /// non-empty id as a session to reload.
        /// </summary>
        public BoxChunkedUploader(FolderEntry folder, Stream source, string name, long size, DateTime created, DateTime modified, string uploadId) :
            base(source, name, size, created, modified, uploadId)
        {
            apisite = folder;
            SetUploadId(uploadId);
            bplist = new PartTracker();
        }

        /// <summary>
        /// Sends the file name, parent folder id and size as an OPTIONS request, so the server can
        /// reject the upload before a session is opened. It returns true once the request succeeds,
        /// and every other outcome throws. If every reply is 429 there are 16 attempts, at idx 0
        /// through 15, with a wait of GetRetryDelay(idx) seconds between them.
        /// </summary>
        private bool preflightCheck()
        {
            int idx = 0;
            while (true)
            {
                WebClient wc = new WebClient();
                try
                {
                    string url = "https://api.box.com/2.0/files/content";
                    FileEntry myfile = apisite.FindFile(FileName);
                    // A same-named file already in the folder is addressed by its id, so the check
                    // is for a new version rather than a new file.
                    if (myfile != null)
                    {
                        url = "https://api.box.com/2.0/files/" + myfile.Id + "/content";
                    }
                    string name = CryptoAndJsonHelper.ToJsonString(FileName);
                    string jsondata = "{\"name\": " + name + ", \"parent\": {\"id\": \"" + apisite.Id + "\"}, \"size\": " + FileSize + "}";
                    wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    wc.Headers.Add("Authorization", "Bearer " + (apisite.GetTree() as BoxApiClient).GetAccessToken());
                    (apisite.GetTree() as BoxApiClient).UploadString(wc, url, "OPTIONS", jsondata);
                    return true;
                }
                catch (WebException e)
                {
                    // Rate-limit replies are recognised by the status code appearing in the
                    // exception message.
                    if (e.Message.Contains("429"))
                    {
                        if (idx >= 15)
                            throw (BoxApiClient.TranslateException(e));

                        Thread.Sleep((BoxApiClient.GetRetryDelay(idx) * 1000));

                        idx++;
                        continue;
                    }
                    else if (e.Message.Contains("409") || e.Message.Contains("404"))
                    {
                        // On 409 or 404 the folder is refreshed through LoadListing and the check is
                        // tried again. These retries share the idx counter with the 429 retries.
                        if (idx < 5)
                        {
                            apisite.LoadListing();

                            idx++;
                            continue;
                        }

                        throw (BoxApiClient.TranslateException(e));
                    }
                    else
                        throw (BoxApiClient.TranslateException(e));
                }
                finally
                {
                    if (wc != null)
                        wc.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens a new upload session and stores its part size and id through
        /// parseUploadSessionInfo. Only 429 replies are retried; any other WebException is
        /// translated and thrown.
        /// </summary>
        private void multipartUploadStart()
        {
            (apisite.GetTree() as BoxApiClient).PrepareUpload();

            // This local is not the paused field, so the pause flag is not touched here.
            bool complete = false;
            // Because the counter starts at 1, all-429 replies give eight attempts, retrycnt 1
            // through 8, and seven waits before the eighth failure throws.
            int retrycnt = 1;

            while (!complete)
            {
                try
                {
                    string url = "https://upload.box.com/api/2.0/files/upload_sessions";
                    FileEntry myfile = apisite.FindFile(FileName);
                    if (myfile != null)
                    {
                        url = "https://upload.box.com/api/2.0/files/" + myfile.Id + "/upload_sessions";
                    }
                    string name = CryptoAndJsonHelper.ToJsonString(FileName);
                    string jsondata = "{\"file_name\": " + name + ", ";
                    // folder_id is sent only for a new file; a version upload is addressed by the
                    // file id in the URL.
                    if (myfile == null)
                        jsondata += "\"folder_id\": \"" + apisite.Id + "\", ";
                    jsondata += " \"file_size\": " + FileSize + "}";

                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        wc.Headers.Add("Authorization", "Bearer " + (apisite.GetTree() as BoxApiClient).GetAccessToken());
                        string res = (apisite.GetTree() as BoxApiClient).UploadString(wc, url, "POST", jsondata);
                        parseUploadSessionInfo(res);
                    }
                    complete = true;
                }
                catch (WebException e)
                {
                    if (e.Message.Contains("429"))
                    {
                        if (retrycnt >= 8)
                            throw (BoxApiClient.TranslateException(e));
                    }
                    else
                    {
                        throw (BoxApiClient.TranslateException(e));
                    }

                    Thread.Sleep((BoxApiClient.GetRetryDelay(retrycnt) * 1000));
                    retrycnt++;
                }
            }
        }

        private void parseUploadSessionInfo(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> jsonres = (Dictionary<string, object>)serializer.Deserialize(json, typeof(Dictionary<string, object>));

            // A missing key or a non-numeric value throws here, and during a resume that makes
            // multipartUploadFilePartInfo return false.
            part_size = long.Parse(jsonres["part_size"].ToString());
            session_id = (string)jsonres["id"];
            int part_processed = int.Parse(jsonres["num_parts_processed"].ToString());

            // The server's session id becomes the stored upload id, so a later Run can resume this
            // session.
            SetUploadId(session_id);
        }

        /// <summary>
        /// Reloads a stored session and its part list. Any exception makes it return false, and Run
        /// then drops the stored id and starts a new session.
        /// </summary>
        private bool multipartUploadFilePartInfo()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    wc.Headers.Add("Authorization", "Bearer " + (apisite.GetTree() as BoxApiClient).GetAccessToken());
                    string res = (apisite.GetTree() as BoxApiClient).DownloadString(wc, "https://upload.box.com/api/2.0/files/upload_sessions/" + GetUploadId());

                    parseUploadSessionInfo(res);

                    List<PartInfo> newlist = new List<PartInfo>();

                    int offset = 0;
                    int limit = 0;
                    while (true)
                    {
                        // Pages through the part list 1000 entries at a time, and a short page
                        // ends the loop. For example, 2300 parts come back as pages of 1000, 1000
                        // and 300, while exactly 1000 parts need one extra request that returns
                        // none.
                        string query = "?limit=" + 1000 + "&offset=" + offset;

                        string pres = (apisite.GetTree() as BoxApiClient).DownloadString(wc, "https://upload.box.com/api/2.0/files/upload_sessions/" + GetUploadId() + "/parts" + query);
                        ArrayList entries = BoxApiClient.FilterEntries((ArrayList)new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(pres)["entries"]);

                        limit = 0;
                        foreach (Dictionary<string, object> item in entries)
                        {
                            PartInfo o = new PartInfo(item);
                            newlist.Add(o);
                            limit++;
                        }

                        offset += 1000;

                        if (limit < 1000)
                            break;

                    }

                    // The collected list is handed to bplist in one call, after every page has
                    // been read.
                    bplist.SetParts(newlist);
                }

                // Each listed part that lacks a sha1 gets one computed from its inclusive byte
                // range of the source stream.
                foreach (PartInfo item in bplist.List)
                {
                    if (item.sha1 == null)
                        item.sha1 = ComputePartHash(SourceStream, item.offset, item.offset + item.size - 1);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the inclusive range start..end of SourceStream and returns the SHA-1 as Base64. It
        /// locks on SourceStream because parts share that stream and move its Position. A stream
        /// that ends early throws instead of returning a short hash.
        /// </summary>
        private string ComputePartHash(Stream stream, long start, long end)
        {
            lock (SourceStream)
            {
                // start is an absolute offset, so the stream must support setting Position.
                SourceStream.Position = start;

                byte[] buf = new byte[32768];

                // The range is inclusive: offset 0 with size 8388608 gives end 8388607 and
                // datasize 8388608, which is read as 256 buffers of 32768 bytes.
                long datasize = end - start + 1;

                using (SHA1 sha = SHA1.Create())
                {
                    while (datasize > 0)
                    {
                        int count = SourceStream.Read(buf, 0, (int)Math.Min(buf.Length, datasize));

                        if (count <= 0)
                            throw (new InvalidOperationException());

                        datasize -= count;

                        // Every chunk but the last goes through TransformBlock. The chunk that
                        // brings datasize to zero goes through TransformFinalBlock, so that
                        // sha.Hash is set.
                        if (datasize > 0)
                            sha.TransformBlock(buf, 0, count, buf, 0);
                        else
                            sha.TransformFinalBlock(buf, 0, count);
                    }

                    return Convert.ToBase64String(sha.Hash);
                }
            }
        }

        /// <summary>
        /// Returns once parts have been started or the commit has run; the final outcome is
        /// reported through doaction, not through this return value.
        /// </summary>
        public override bool Run()
        {
            error_set = false;
            paused = false;

            // A stored id means a resume. If no part is running and none is left,
            // uploadnextsession returns false and the session is committed at once.
            if ((GetUploadId().Length > 0))
            {
                if (multipartUploadFilePartInfo())
                {
                    if (!uploadnextsession())
                        multipartUploadComplete();

                    return true;
                }

                // Clearing both ids sends control down the fresh-session path below.
                SetUploadId("");
                session_id = "";
            }

            if (String.IsNullOrEmpty(session_id))
            {
                if (!preflightCheck())
                    return false;

                multipartUploadStart();
            }

            // From here the completion events of the started parts drive the rest of the upload,
            // including the commit.
            uploadnextsession();

            return true;
        }

        /// <summary>
        /// Commits the session with the recorded parts and the modified time, updates the folder's
        /// cached listing and reports success. Any exception is reported as the error instead.
        /// </summary>
        private void multipartUploadComplete()
        {
            try
            {
                string jres = multipartpostCommit(bplist.BuildCommitBody(ModifiedTime));

                FinalizeFile(jres);

                doaction(new System.ComponentModel.AsyncCompletedEventArgs(null, false, this));
            }
            catch (Exception e)
            {
                doaction(new System.ComponentModel.AsyncCompletedEventArgs(e, false, this));
                return;
            }
            finally
            {
                // The source stream is closed after success and after failure alike.
                SourceStream.Close();
            }
        }

        /// <summary>
        /// A running part is found by comparing its upload id with the decimal string of the
        /// offset.
        /// </summary>
        private bool isPartRunning(long offset)
        {
            return handlers.Any(a => a.GetUploadId() == offset.ToString());
        }

        /// <summary>
        /// The Digest header carries the Base64 SHA-1 of the whole stream, read from position zero.
        /// The commit is posted again while the response body is empty, sleeping for the
        /// Retry-After seconds when that header is present.
        /// </summary>
        private string multipartpostCommit(string body)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers.Add("Authorization", "Bearer " + (apisite.GetTree() as BoxApiClient).GetAccessToken());

                using (SHA1Managed h = new SHA1Managed())
                {
                    SourceStream.Seek(0, SeekOrigin.Begin);
                    byte[] hash = h.ComputeHash(SourceStream);
                    wc.Headers.Add("Digest", "sha=" + Convert.ToBase64String(hash));
                }

                string res = "";

                while (true)
                {
                    res = (apisite.GetTree() as BoxApiClient).UploadString(wc, "https://upload.box.com/api/2.0/files/upload_sessions/" + session_id + "/commit", "POST", body);

                    if (!String.IsNullOrEmpty(res))
                        break;

                    if (!String.IsNullOrEmpty(wc.ResponseHeaders[HttpResponseHeader.RetryAfter]))
                    {
                        Thread.Sleep(int.Parse(wc.ResponseHeaders[HttpResponseHeader.RetryAfter]) * 1000);
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// The first entry of the commit response becomes an UploadedFile that replaces any
        /// same-named entry in the folder's cached list. That list is only changed if it has been
        /// loaded.
        /// </summary>
        protected bool FinalizeFile(string json)
        {
            (apisite.GetTree() as BoxApiClient).InvalidateCache();

            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> jsonres = (Dictionary<string, object>)serializer.Deserialize(json, typeof(Dictionary<string, object>));

            ArrayList entries = BoxApiClient.FilterEntries((ArrayList)jsonres["entries"]);

            Dictionary<string, object> info = (Dictionary<string, object>)entries[0];

            UploadedFile newFile = new UploadedFile(info, apisite);

            if (apisite.GetFiles() != null)
            {
                lock (apisite.GetFiles())
                {
                    var prev = apisite.GetFiles().Find(file => file.Name == newFile.Name);
                    if (prev != null)
                        apisite.GetFiles().Remove(prev);
                    apisite.GetFiles().Add(newFile);
                }
            }

            SetDeleted(false);

            return true;
        }

        /// <summary>
        /// The flag is set at once so no new parts start. Running parts are paused on a thread-pool
        /// thread, so the caller does not wait for lock(this).
        /// </summary>
        public override void Pause()
        {
            paused = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
            {
                lock(this)
                {
                    foreach(UploadPart wr in handlers)
                    {
                        wr.Pause();
                    }
                }
            }));
        }

        /// <summary>
        /// Progress is the bytes in recorded parts plus the progress of every running part,
        /// reported against FileSize.
        /// </summary>
        private void handler_UploadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            lock (this)
            {
                long prevsize = bplist.GetUploadedSize();
                long pos = handlers.Sum(c => c.Progress);
                FireUploadProgressChanged(this, new DownloadProgressEventArgs(prevsize + pos, FileSize, prevsize + pos));
            }
        }

        /// <summary>
        /// Runs as each part finishes. The event handlers are detached first, so this part raises
        /// nothing further here.
        /// </summary>
        private void handler_FileUploaded(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((UploadPart)sender).UploadCompleted -= new AsyncCompletedEventHandler(handler_FileUploaded);
            ((UploadPart)sender).UploadProgressChanged -= new ProgressHandler(handler_UploadProgressChanged);

            lock (this)
            {
                handlers.Remove((UploadPart)sender);

                // Cancellations, such as those caused by Pause, are reported once, when the last
                // running part ends, and never after an error.
                if (e.Cancelled)
                {
                    if (handlers.Count == 0 && !error_set)
                        doaction(new System.ComponentModel.AsyncCompletedEventArgs(null, true, this));
                    return;
                }

                // The first error pauses the other parts and is reported. Their later
                // cancellations stay silent because error_set is now true.
                if (e.Error != null)
                {
                    error_set = true;
                    foreach (UploadPart wr in handlers)
                    {
                        wr.Pause();
                    }
                    doaction(new System.ComponentModel.AsyncCompletedEventArgs(e.Error, false, this));
                    return;
                }

                if (!e.Cancelled && e.Error == null)
                {
                    // The part is recorded before the next scan so its offset is skipped. The
                    // commit runs when nothing is left to start and nothing is running.
                    bplist.AddPart(((UploadPart)sender).GetPartInfo());

                    if (!uploadnextsession())
                        multipartUploadComplete();
                }
            }
        }

        /// <summary>
        /// Starts parts until max_connections are running. It returns false only when every offset
        /// has been recorded and no part is running, which callers take as the signal to commit.
        /// </summary>
        private bool uploadnextsession()
        {
            lock (this)
            {
                max_connections = (apisite.GetTree() as BoxApiClient).GetMaxConnections();

                // Runs while fewer than max_connections parts are in flight, so up to
                // max_connections parts run at once.
                while (handlers.Count < max_connections)
                {
                    long pos = 0;
                    // Scans offsets in part_size steps from zero. With part_size 8 MB and FileSize
                    // 20 MB the candidates are 0, 8 and 16 MB, and reaching 24 MB ends the scan.
                    while (bplist.HasPart(pos) || isPartRunning(pos))
                    {
                        pos += part_size;

                        if (pos >= FileSize)
                            return handlers.Count > 0;
                    }

                    // Pause sets paused, which stops new parts from starting; the caller then
                    // skips the commit.
                    if (paused)
                        return true;

                    if (pos < FileSize)
                        uploadsession(pos);
                }

                return true;
            }
        }

        /// <summary>
        /// Starts one part at pos. The part joins handlers only if its Run returns true; otherwise
        /// its event handlers are detached and false is returned.
        /// </summary>
        private bool uploadsession(long pos)
        {
            long part_end = part_size;

            // The part length is clipped at the end of the file: pos 16 MB with part_size 8 MB and
            // FileSize 20 MB gives a 4 MB part.
            if (pos + part_end > FileSize)
                part_end = FileSize - pos;

            UploadPart wr =
                new UploadPart(new StreamSlice(SourceStream, pos, part_end), session_id, pos, FileSize, apisite.GetTree() as BoxApiClient);

            wr.UploadCompleted += new AsyncCompletedEventHandler(handler_FileUploaded);
            wr.UploadProgressChanged += new ProgressHandler(handler_UploadProgressChanged);

            if (wr.Run())
            {
                handlers.Add(wr);
                return true;
            }

            wr.UploadCompleted -= new AsyncCompletedEventHandler(handler_FileUploaded);
            wr.UploadProgressChanged -= new ProgressHandler(handler_UploadProgressChanged);

            return false;
        }
    }
}
