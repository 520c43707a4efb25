/*
 * View model for the guest QR window. It forwards the title, description, QR image and background
 * brush to a GuestQrCodeModel and gives display fallbacks when no such model is attached.
 */
using System.Windows.Media;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.GuestScreen;

namespace Plugin.Ixtano.App.Wpf.ViewModels.GuestScreen
{
    public class GuestQrCodeViewModel : BaseViewModel
    {
        /// <summary>
        /// Returns null when the base model is absent or of another type. The getters then fall
        /// back to defaults, while the setters throw.
        /// </summary>
        public new GuestQrCodeModel Model => base.Model as GuestQrCodeModel;

        public string Title
        {
            get => Model?.Title ?? "Нет заголовка";
            set => Model.Title = value;
        }

        public string Description
        {
            get => Model?.Description ?? "Нет описания";
            set => Model.Description = value;
        }

        public DrawingImage QrCodeSource
        {
            get => Model?.QrCodeSource;
            set => Model.QrCodeSource = value;
        }

        public SolidColorBrush BackGroundColorBrush
        {
            // While no model is attached, every read creates a new black brush.
            get => Model?.BackGroundColorBrush ??
                   new SolidColorBrush(Colors.Black);

            set => Model.BackGroundColorBrush = value;
        }

        public GuestQrCodeViewModel()
        {
            base.Model = new GuestQrCodeModel();
        }
    }
}
