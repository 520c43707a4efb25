namespace Plugin.Ixtano.App.Workers
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Фоновые обработчики плагина; их подписки кладутся в общий стек и снимаются при выгрузке.
    /// </summary>
    public static class Workers
    {
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
        }
    }
}
