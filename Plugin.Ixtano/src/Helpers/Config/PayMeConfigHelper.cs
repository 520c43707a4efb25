/*
 * Load-or-seed handling of PayMeConfig in payme_config.xml. The configs directory copy is used if
 * present. Otherwise the shipped base.payme_config.xml, or PayMeConfig.Default, becomes the new
 * copy and is returned.
 */
namespace Plugin.Ixtano.App.Helpers.Config
{
    using Extensions;
    using global::Clients.PayMe.Models;
    using System.IO;
    using System.Reflection;

    internal static class PayMeConfigHelper
    {
        const string BaseConfigFileName = "base.payme_config.xml";
        const string ConfigFileName = "payme_config.xml";

        public static PayMeConfig Load()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var defaultConfig = PayMeConfig.Default;

            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                var result = data.FromXml<PayMeConfig>();
                return result;
            }
            else
            {
                // This branch runs only on first use, before any settings file exists; after it,
                // the configs directory copy is always read.
                filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

                if (File.Exists(filePath))
                {
                    var data = File.ReadAllText(filePath);
                    var result = data.FromXml<PayMeConfig>();

                    Save(result);
                    return result;
                }
                else
                {
                    Save(defaultConfig);
                    return defaultConfig;
                }
            }
        }

        /// <summary>
        /// Writes the XML form of the given object, replacing any earlier content.
        /// </summary>
        public static void Save(PayMeConfig config)
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var data = config.ToXml();

            File.WriteAllText(filePath, data);
        }
    }
}
