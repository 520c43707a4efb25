/*
 * Submits an edit session with the plugin's credentials, using the given operation service or
 * PluginContext.Operations when none is passed.
 */
namespace Plugin.Ixtano.App.Extensions
{
    using Resto.Front.Api;
    using Resto.Front.Api.Editors;

    public static class EditSessionExtensions
    {
        /// <summary>
        /// Сохраняет изменения в учетной системе
        /// </summary>
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = null)
            => (operationService ?? PluginContext.Operations).SubmitChanges(Plugin.Ixtano.PluginContext.Credentials, editSession);
    }
}
