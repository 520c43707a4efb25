/*
 * Drives a guest-facing screen showing a title, a description and a QR code on a coloured
 * background. Each of the three state methods replaces all four bound properties at once: it picks
 * black, green or red and regenerates the QR image from the given text. The QR modules are drawn
 * in white on the same colour as the screen background, so the code blends into it.
 */
using Plugin.Ixtano.App.Wpf.Base;
using QRCoder;
using QRCoder.Xaml;
using System.Windows;
using System.Windows.Media;

namespace Plugin.Ixtano.App.Wpf.Models.GuestScreen
{
    public class GuestQrCodeModel : BaseModel
    {
        private DrawingImage _qrCodeSource;
        private SolidColorBrush _backGroundColorBrush;
        private string _title;
        private string _description;

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged();
                }
            }
        }
        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged();
                }
            }
        }
        public DrawingImage QrCodeSource
        {
            get => _qrCodeSource;
            set
            {
                if (_qrCodeSource != value)
                {
                    _qrCodeSource = value;
                    OnPropertyChanged();
                }
            }
        }
        public SolidColorBrush BackGroundColorBrush
        {
            get => _backGroundColorBrush;
            set
            {
                if (_backGroundColorBrush != value)
                {
                    _backGroundColorBrush = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Encodes plainText with the lowest error-correction level and renders it as a vector
        /// DrawingImage at 10 units per module, quiet zone included. qrColorHex colours the dark
        /// modules and backgroundColorHex the light ones, so passing white first inverts the usual
        /// look.
        /// </summary>
        private DrawingImage CreateQrCode(string plainText, string qrColorHex, string backgroundColorHex)
        {
            var qrCode = new QRCodeGenerator()
                .CreateQrCode(plainText, QRCodeGenerator.ECCLevel.L);

            return new XamlQRCode(qrCode)
                .GetGraphic(10, qrColorHex, backgroundColorHex, true);
        }

        /// <summary>
        /// Creates a new brush on every call. Brushes compare by reference, so the setter always
        /// raises a notification.
        /// </summary>
        private void SetBackGroundColor(Color color)
        {
            BackGroundColorBrush = new SolidColorBrush(color);
        }

        public void SetNormalState(string title, string description, string qrValue)
        {
            Title = title;
            Description = description;
            // Colors.Black is the same colour as the "#FF000000" passed to the QR code below.
            SetBackGroundColor(Colors.Black);
            QrCodeSource = CreateQrCode(qrValue, "#FFFFFFFF", "#FF000000");
        }

        public void SetSuccessState(string title, string description, string qrValue)
        {
            Title = title;
            Description = description;
            // ARGB 255, 0, 176, 118 is hex FF, 00, B0, 76, matching "#FF00B076" below, so the QR
            // background equals the screen colour.
            SetBackGroundColor(Color.FromArgb(255, 0, 176, 118));
            QrCodeSource = CreateQrCode(qrValue, "#FFFFFFFF", "#FF00B076");
        }

        public void SetFailState(string title, string description, string qrValue)
        {
            Title = title;
            Description = description;
            // 213, 69, 69 is hex D5, 45, 45, matching "#FFD54545", which keeps the QR and screen
            // backgrounds identical.
            SetBackGroundColor(Color.FromArgb(255, 213, 69, 69));
            QrCodeSource = CreateQrCode(qrValue, "#FFFFFFFF", "#FFD54545");
        }
    }
}
