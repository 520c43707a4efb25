/*
 * Binds the phone-entry keyboard to PhoneKeyboardModel. The phone text passes straight through,
 * and each command pairs a model action with its enabling check.
 */
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;

namespace Plugin.Ixtano.App.Wpf.ViewModels
{
    internal class PhoneKeyboardViewModel : BaseViewModel
    {
        public new PhoneKeyboardModel Model => base.Model as PhoneKeyboardModel;

        public string Phone
        {
            get => Model?.Phone;
            set => Model.Phone = value;
        }

        public string Title => Model?.Title ?? "Title";

        public string Description => Model?.Description ?? "Description";

        /// <summary>
        /// Each read builds a new RelayCommand from the current model, so a model must be attached
        /// before the view binds. If Model is null, reading any command throws.
        /// </summary>
        public RelayCommand AddNumberCommand =>
            new RelayCommand(Model.AddNumber, Model.CanAddNumber);

        public RelayCommand BackspaceCommand =>
            new RelayCommand(Model.DoBackspace, Model.CanDoBackspace);

        public RelayCommand ClearCommand =>
            new RelayCommand(Model.ClearNumber, Model.CanClear);

        public RelayCommand ApplyCommand =>
            new RelayCommand(Model.Apply, Model.CanApply);

        public RelayCommand BackCommand =>
            new RelayCommand(Model.GoToBack);

        public PhoneKeyboardViewModel()
        {
            base.Model = new PhoneKeyboardModel();
        }
    }
}
