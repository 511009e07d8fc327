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
      // An empty path fails without sending a request.
      if (str.Length == 0)
        return false;
      hJAyhUGLlis = offset;
      OGiyh6OM1CV = target;
      // Cleared first so a failed attempt leaves no earlier request or response.
      ceJy5By7uLi = null;
      h80y5GP0M9R = null;
      try
      {
        ceJy5By7uLi = (HttpWebRequest) WebRequest.Create(str);
        if (hJAyhUGLlis > 0L)
          CryptoAndJsonHelper.Kgeydpwkb7r(hJAyhUGLlis, ceJy5By7uLi);
        ceJy5By7uLi.Method = "GET";
        ceJy5By7uLi.KeepAlive = true;
        // 160000 ms is 160 seconds.
        ceJy5By7uLi.ReadWriteTimeout = 160000;
        ceJy5By7uLi.Timeout = 160000;
        h80y5GP0M9R = (HttpWebResponse) ceJy5By7uLi.GetResponse();
        dUBy5MNyr84();
      }
      catch
      {
        // Any failure, including timeouts, reports false.
        return false;
      }
      return true;
    }
  }
}
