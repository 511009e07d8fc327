/*
 * Downloads a file entry's content over HTTP into the caller's stream, starting at a byte offset
 * and retrying after web errors, with each attempt rebuilding the base class's request and
 * response state before ReadResponse consumes the body.
 */
using System.IO;
using Files;

class ResumableDownloader : ContentDownloadBase
{
    FileEntry fileEntry;

    public ResumableDownloader(FileEntry entry)
    {
        fileEntry = entry;
    }

    public override bool Download(Stream stream, long offset)
    {
        bool done = false;
        int attempt = 1;
        while (!done)
        {
            // Set again on every attempt because ReadResponse reads these base-class fields.
            OutputStream = stream;
            StartOffset = offset;

            Request = null;
            Response = null;
            try
            {
                Request =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(((IEndpointInfo)fileEntry).GetDownloadUrl());

                // At offset 0 the whole file is requested, with no Range header.
                if (StartOffset > 0)
                {
                    CryptoAndJsonHelper.AddRangeHeader(StartOffset, Request);
                }
                Request.Method = "GET";
                Request.KeepAlive = true;
                // 160000 ms is 160 seconds, used for both the read/write timeout and the overall
                // request timeout.
                Request.ReadWriteTimeout = 160000;
                Request.Timeout = 160000;
                // The token is fetched again on every attempt.
                Request.Headers.Add("Authorization",
                    "Bearer " + (fileEntry.GetTree() as ITokenProvider).GetAccessToken());
                Response = (System.Net.HttpWebResponse) Request.GetResponse();

                ReadResponse();

                done = true;
            }
            catch (System.Net.WebException e)
            {
                // attempt changes only inside RetryHandler.HandleException, so the loop ends by
                // success or by this rethrow.
                if (attempt > 8)
                {
                    throw;
                }
                RetryHandler.HandleException(e, ref attempt);
            }
        }
        return true;
    }
}
