/*
 * Issues an HTTP GET for a file entry's path from a byte offset and passes the response to the
 * inherited ReadResponse, with the target stream set as OutputStream.
 */
using Files;
using PyCn5xXRXQtoRU5NtuI;
using QrMrFsX73Z7eRclVmPP;
using System.IO;
using System.Net;

namespace HttpSources
{
  internal class HttpStreamOpener : ContentDownloadBase
  {
    private FileEntry fileEntry;

    public HttpStreamOpener(FileEntry fileEntry)
    {
      this.fileEntry = fileEntry;
    }

    public override bool TryOpen(Stream target, long offset)
    {
      string str = fileEntry.GetPath();
      // An empty path gives false before any inherited state changes.
      if (str.Length == 0)
        return false;
      StartOffset = offset;
      OutputStream = target;
      // Clearing these keeps an earlier attempt's objects from lingering if creation fails.
      Request = null;
      Response = null;
      try
      {
        Request = (HttpWebRequest) WebRequest.Create(str);
        // An offset of zero requests the whole resource.
        if (StartOffset > 0L)
          CryptoAndJsonHelper.AddRangeHeader(StartOffset, Request);
        Request.Method = "GET";
        Request.KeepAlive = true;
        // 160000 ms is 160 seconds.
        Request.ReadWriteTimeout = 160000;
        Request.Timeout = 160000;
        Response = (HttpWebResponse) Request.GetResponse();
        ReadResponse();
      }
      catch
      {
        // Any exception, including one from ReadResponse, becomes false.
        return false;
      }
      return true;
    }
  }
}
