/*
 * Registers the Magenta Cloud WebDAV provider with its name, three icon sizes and a fixed server
 * address; unlike the Adrive and Mail.com providers it calls SetCompatibilityMode(true) instead of
 * SetTooLowExpectTimeoutForPreAuthenticate.
 */
using CloudWebDav.Properties;
using CloudStorage;
using WebDavPlugin;

namespace MagentaCloudPlugin
{
    [CloudClient("Magenta Cloud")]
    [CloudDescription("Magenta Cloud plugin")]
    public class MagentaCloudProvider : WebDavProviderBase
    {
        public MagentaCloudProvider()
            : base()
        {
            Name = "Magenta Cloud";

            SetIcon(Resources.FaviconMagentaIcon);
            SetThumbnail(Resources.Favicon32MagentaIcon);
            SetPreview(Resources.Favicon48MagentaIcon);

            Server = "https://webdav.magentacloud.de/";
            fixedServer = true;
            EnableChunkUpload = true;
            AllowCheckExistenceBeforeUpload = false;
            SetCompatibilityMode(true);
        }
    }
}
