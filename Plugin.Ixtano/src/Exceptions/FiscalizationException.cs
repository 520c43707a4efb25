namespace Plugin.Ixtano.App.Exceptions
{
    using System;

    /// <summary>
    /// Ошибки вызванные проблемами фискализации
    /// </summary>
    public class FiscalizationException
        : Exception
    {
    }
}
