/*
 * Exposes the payment-waiting model to its view: the title, description, outcome of the wait and a
 * cancel command, each with a fallback when no WaitPayModel is attached.
 */
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;

namespace Plugin.Ixtano.App.Wpf.ViewModels
{
    internal class WaitPayViewModel : BaseViewModel
    {
        // Модель страницы
        public new WaitPayModel Model => base.Model as WaitPayModel;

        // Результат работы модели
        public WaitPayModel.WaitPayResultType PayResult => Model?.PayResult ?? WaitPayModel.WaitPayResultType.None;

        // Заголовок
        public string Title => Model?.Title ?? "Title";

        // Описание
        public string Description => Model?.Description ?? "Description";

        // Отмена
        public RelayCommand CancelCommand =>
            new RelayCommand(Model.Cancel, Model.CanCancel);

        public WaitPayViewModel()
        {
            base.Model = new WaitPayModel();
        }
    }
}
