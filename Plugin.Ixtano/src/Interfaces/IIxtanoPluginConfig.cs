namespace Plugin.Ixtano.App.Interfaces
{
    /// <summary>
    /// Информация из конфига плагина ixtano
    /// </summary>
    public interface IIxtanoPluginConfig 
    {
        /// <summary>
        /// Ожидаемое время оплаты
        /// </summary>
        int WaitingForPaymentInMinutes { get; set; }
    }
}
