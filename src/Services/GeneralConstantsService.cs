/*
 * Supplies fixed plugin settings: a license module id, the release version and type, a connection
 * interval of 60, component identity values and a message queue flag set to false.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class GeneralConstantsService : IGeneralConstantsService
    {
        public const int PluginLicense = 21016318;
        public const string Version = "2.0.31.1"; 
        public string SentryDsn => "https://<sentry-key>@sentry.braleria.example/74";
        public string ReleaseType => "official";
        public int ConectionInterval => 60;
        /// <summary>
        /// Returns the PluginLicense constant, so the property and the constant always hold the
        /// same number.
        /// </summary>
        public int PluginLicenseModuleId => PluginLicense;
        public string IikoUserPin => "<user-pin>";
        public string ReleaseVersion => Version;
        public string ComponentKey => "iiko-braleria-refill-coffee";
        public string ComponentToken => "<component-token>";
        public bool MqConnection => false;
    }
}
