/*
 * Loads and saves plugin settings as ixtano_plugin_config.xml in the host's configs directory.
 * Load reads that file if it exists. Otherwise it takes a base file shipped next to the plugin
 * assembly, or failing that IxtanoPluginConfig.Default, and saves it into the configs directory
 * so the next load reads it directly. Save rewrites the whole file from the given object.
 */
namespace Plugin.Ixtano.App.Helpers.Config
{
    using Extensions;
    using Models;
    using System.IO;
    using System.Reflection;

    internal static class IxtanoPluginConfigHelper
    {
        const string BaseConfigFileName = "base.ixtano_plugin_config.xml";
        const string ConfigFileName = "ixtano_plugin_config.xml";

        public static IxtanoPluginConfig Load()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var defaultConfig = IxtanoPluginConfig.Default;

            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                var result = data.FromXml<IxtanoPluginConfig>();
                return result;
            }
            else
            {
                // The fallback file is looked for beside the executing assembly, not in the
                // configs directory.
                filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

                if (File.Exists(filePath))
                {
                    var data = File.ReadAllText(filePath);
                    var result = data.FromXml<IxtanoPluginConfig>();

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

        public static void Save(IxtanoPluginConfig config)
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var data = config.ToXml();

            File.WriteAllText(filePath, data);
        }
    }
}
