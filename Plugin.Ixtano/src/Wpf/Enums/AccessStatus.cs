namespace Plugin.Ixtano.App.Wpf.Enums
{
    /// <summary>
    /// статус аутентификации
    /// </summary>
    public enum AccessStatus
    {
        /// <summary>
        /// По умолчанию
        /// </summary>
        None = 0,

        /// <summary>
        /// Пин успешно пройден
        /// </summary>
        Success = 1,

        /// <summary>
        /// Пин не прошел
        /// </summary>
        Fail = 2
    }
}
