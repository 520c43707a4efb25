/*
 * Load-or-seed handling of ClickConfig in click_config.xml. The configs directory copy is used if
 * present. Otherwise the shipped base.click_config.xml, or ClickConfig.Default, is saved there and
 * returned.
 */
namespace Plugin.Ixtano.App.Helpers.Config
{
    using Extensions;
    using global::Clients.Click.Models;
    using System.IO;
    using System.Reflection;

    internal static class ClickConfigHelper
    {
        const string BaseConfigFileName = "base.click_config.xml";
        const string ConfigFileName = "click_config.xml";

        public static ClickConfig Load()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var defaultConfig = ClickConfig.Default;

            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                var result = data.FromXml<ClickConfig>();
                return result;
            }
            else
            {
                filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

                // Whatever the base file holds is saved unchanged, so edits to the base file after
                // first start do not reach a configs copy that already exists.
                if (File.Exists(filePath))
                {
                    var data = File.ReadAllText(filePath);
                    var result = data.FromXml<ClickConfig>();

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
        /// Replaces the settings file with the serialized object.
        /// </summary>
        public static void Save(ClickConfig config)
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var data = config.ToXml();

            File.WriteAllText(filePath, data);
        }
    }
}
