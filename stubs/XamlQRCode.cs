// Stand-in for QRCoder's XamlQRCode, which QRCoder 1.8.1 does not ship for this target: it draws
// the module matrix of the real QRCoder's QRCodeData into a WPF DrawingImage, black modules on a
// white ground.
using System.Windows;
using System.Windows.Media;

namespace QRCoder
{
    public class XamlQRCode
    {
        private readonly QRCodeData data;

        public XamlQRCode(QRCodeData data)
        {
            this.data = data;
        }

        public DrawingImage GetGraphic(int pixelsPerModule)
        {
            var matrix = data.ModuleMatrix;
            int size = matrix.Count;
            var dark = new GeometryGroup();
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if (matrix[y][x])
                        dark.Children.Add(new RectangleGeometry(new Rect(x * pixelsPerModule, y * pixelsPerModule, pixelsPerModule, pixelsPerModule)));
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, size * pixelsPerModule, size * pixelsPerModule))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
    }
}
