/*
 * Same load-or-seed pattern for IxtanoConfig in ixtano_config.xml. An existing file in the
 * configs directory wins. Otherwise base.ixtano_config.xml beside the assembly, or
 * IxtanoConfig.Default, is copied there and returned.
 */
namespace Plugin.Ixtano.App.Helpers.Config
{
    using Extensions;
    using global::Clients.Ixtano.Models;
    using System.IO;
    using System.Reflection;

    internal static class IxtanoConfigHelper
    {
        const string BaseConfigFileName = "base.ixtano_config.xml";
        const string ConfigFileName = "ixtano_config.xml";

        public static IxtanoConfig Load()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var defaultConfig = IxtanoConfig.Default;

            // Malformed XML makes FromXml throw here; Load does not catch it, so the exception
            // reaches the caller.
            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                var result = data.FromXml<IxtanoConfig>();
                return result;
            }
            else
            {
                filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

                if (File.Exists(filePath))
                {
                    var data = File.ReadAllText(filePath);
                    var result = data.FromXml<IxtanoConfig>();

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
        /// Overwrites the settings file completely; the configs directory is expected to exist
        /// already.
        /// </summary>
        public static void Save(IxtanoConfig config)
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            var data = config.ToXml();

            File.WriteAllText(filePath, data);
        }
    }
}
