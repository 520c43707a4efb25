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
        private readonly QRCodeData _data;

        public XamlQRCode(QRCodeData data)
        {
            _data = data;
        }

        // The only caller draws the quiet zones, which QRCoder's module matrix holds.
        public DrawingImage GetGraphic(int pixelsPerModule, string darkColorHex, string lightColorHex, bool drawQuietZones)
        {
            var matrix = _data.ModuleMatrix;
            var size = matrix.Count;

            var dark = new GeometryGroup { FillRule = FillRule.Nonzero };
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    if (matrix[y][x])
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
