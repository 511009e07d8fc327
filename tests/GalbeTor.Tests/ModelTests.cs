/*
 * Checks two model pieces. The provider registry builds a new provider for each lookup by key,
 * returns null for an unknown key and lists seven names. A cloud account written with ToXml and
 * read back with Load keeps its provider, names, id and settings, and a setting that was never
 * stored falls back to the default passed in.
 */
using System.Xml;
using Accounts;
using Providers;
using Xunit;

namespace GalbeTor.Tests
{
    public class ModelTests
    {
        [Fact]
        public void RegistryGivesANewProviderPerCallByItsOwnKey()
        {
            var registry = new ProviderRegistry();
            var first = registry.GetProvider("FTP");
            Assert.IsType<App.FtpPlugin.FtpProvider>(first);
            // A second lookup with the same key gives a different object, so callers never share
            // provider state.
            Assert.NotSame(first, registry.GetProvider("FTP"));
            // A preset derives from the WebDav class but answers only to its own key.
            Assert.IsType<WebDavPlugin.WebDavProviderBase>(registry.GetProvider("WebDav"));
            Assert.IsType<StackPlugin.StackProvider>(registry.GetProvider("Stack"));
            // An unknown key yields null rather than throwing.
            Assert.Null(registry.GetProvider("Nothing"));
            Assert.Equal(7, registry.GetProviderNames().Count);
        }

        [Fact]
        public void AccountSettingsSurviveToXmlAndLoad()
        {
            var account = new CloudAccount { Provider = "FTP", Name = "u - h", DisplayName = "mine", Id = 7 };
            account.SetSetting("FTP.Port", "2121", false);
            var doc = new XmlDocument();
            var accounts = doc.AppendChild(doc.CreateElement("accounts")) as XmlElement;
            accounts.AppendChild(account.ToXml(accounts));

            var loaded = new CloudAccount();
            loaded.Load((XmlElement)doc.DocumentElement.FirstChild);
            Assert.Equal("FTP", loaded.Provider);
            Assert.Equal("u - h", loaded.Name);
            Assert.Equal("mine", loaded.DisplayName);
            // The loaded Id is compared with the unsigned literal 7u.
            Assert.Equal(7u, loaded.Id);
            Assert.Equal("2121", loaded.GetSetting("FTP.Port", "21"));
            // FTP.SSL was never set, so GetSetting returns the default "21" given here, showing
            // that Load added nothing that was not saved.
            Assert.Equal("21", loaded.GetSetting("FTP.SSL", "21"));
        }
    }
}
