/*
 * Stand-in for QRCoder.Xaml, which the served QRCoder 1.6.0 lacks: draws a QR code's module matrix
 * as a WPF DrawingImage, a light background rectangle and one dark rectangle per dark module.
 */
namespace QRCoder.Xaml
{
    using System.Windows;
    using System.Windows.Media;

    public class XamlQRCode
    {
        // Modules of quiet zone on each side of QRCoder's module matrix.
        private const int QuietZone = 4;

        private readonly QRCodeData _data;

        public XamlQRCode(QRCodeData data)
        {
            _data = data;
        }

        public DrawingImage GetGraphic(int pixelsPerModule, string darkColorHex, string lightColorHex, bool drawQuietZones = true)
        {
            var matrix = _data.ModuleMatrix;
            var offset = drawQuietZones ? 0 : QuietZone;
            var size = matrix.Count - 2 * offset;

            var dark = new GeometryGroup { FillRule = FillRule.Nonzero };
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    if (matrix[y + offset][x + offset])
                    {
                        dark.Children.Add(new RectangleGeometry(
                            new Rect(x * pixelsPerModule, y * pixelsPerModule, pixelsPerModule, pixelsPerModule)));
                    }
                }
            }

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brush(lightColorHex), null,
                new RectangleGeometry(new Rect(0, 0, size * pixelsPerModule, size * pixelsPerModule))));
            drawing.Children.Add(new GeometryDrawing(Brush(darkColorHex), null, dark));

            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        private static Brush Brush(string colorHex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        }
    }
}
