/*
 * Plugin settings stored as XML; Default sets the wait for payment to 7 minutes and is written out
 * when no settings file exists.
 */
namespace Plugin.Ixtano.App.Models
{
    using Interfaces;
    using System.Xml.Serialization;

    public class IxtanoPluginConfig : IIxtanoPluginConfig
    {
        [XmlElement]
        public int WaitingForPaymentInMinutes { get; set; }

        public static IxtanoPluginConfig Default => new IxtanoPluginConfig()
        { 
            WaitingForPaymentInMinutes = 7
        };
    }
}
