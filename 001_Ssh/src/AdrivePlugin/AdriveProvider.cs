/*
 * Registers the Adrive WebDAV provider: the constructor names it, sets its three icon sizes and a
 * fixed server address, turns chunked upload on and turns the existence check before upload off.
 */
using CloudWebDav.Properties;
using CloudStorage;
using WebDavPlugin;

namespace AdrivePlugin
{
    [CloudDescription("Adrive plugin")]
    [CloudClient("Adrive")]
    public class AdriveProvider : WebDavProviderBase
    {
        public AdriveProvider()
            : base()
        {
            Name = "Adrive";

            SetIcon(Resources.FaviconAdriveIcon);
            SetThumbnail(Resources.Favicon32AdriveIcon);
            SetPreview(Resources.Favicon48AdriveIcon);

            Server = "https://www.adrive.com/webDAV.php";
            fixedServer = true;
            EnableChunkUpload = true;
            AllowCheckExistenceBeforeUpload = false;
            SetTooLowExpectTimeoutForPreAuthenticate(true);
        }
    }
}
