/*
 * Registers the Mail.com WebDAV provider with its name, three icon sizes and a fixed server
 * address, chunked upload on, the existence check before upload off and
 * SetTooLowExpectTimeoutForPreAuthenticate enabled, as for Adrive.
 */
using CloudWebDav.Properties;
using CloudStorage;
using WebDavPlugin;

namespace MailComPlugin
{
    [CloudDescription("Mail.com plugin")]
    [CloudClient("Mail.com")]
    public class MailComProvider : WebDavProviderBase
    {
        public MailComProvider()
            : base()
        {
            Name = "Mail.com";

            SetIcon(Resources.FaviconMailIcon);
            SetThumbnail(Resources.Favicon32MailIcon);
            SetPreview(Resources.Favicon48MailIcon);

            Server = "https://storage-file-us.mail.com";
            fixedServer = true;
            EnableChunkUpload = true;
            AllowCheckExistenceBeforeUpload = false;
            SetTooLowExpectTimeoutForPreAuthenticate(true);
        }
    }
}
