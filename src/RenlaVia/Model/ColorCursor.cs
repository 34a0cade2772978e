/*
 * Turns a bitmap from the application's resources into a WPF cursor in a chosen colour.
 * CreateCursor sets pure white pixels to the new colour directly and blends any non-transparent
 * black pixel with the new colour through ColorBlend. It then encodes the bitmap as PNG and wraps
 * it in a single-entry cursor file held in memory.
 */
using System;
using System.IO;

namespace RenlaVia.Model
{
    class ColorCursor
    {
        /// <summary>
        /// Composites top over bottom with 256 as the alpha scale. The computed alpha only divides
        /// the channels, and the returned colour keeps top's alpha. CreateCursor only passes a top
        /// with non-zero alpha, so the divisor is never zero. Example: black at alpha 128 over
        /// (200, 100, 0) at alpha 255 gives a computed alpha of 255 and channels (100, 50, 0),
        /// returned with alpha 128.
        /// </summary>
        private static System.Drawing.Color ColorBlend(System.Drawing.Color top, System.Drawing.Color bottom)
        {
            int alpha = top.A + bottom.A * (256 - top.A) / 256;
            int red = (top.R * top.A + bottom.R * bottom.A * (256 - top.A) / 256) / alpha;
            int green = (top.G * top.A + bottom.G * bottom.A * (256 - top.A) / 256) / alpha;
            int blue = (top.B * top.A + bottom.B * bottom.A * (256 - top.A) / 256) / alpha;
            return System.Drawing.Color.FromArgb(top.A, (byte)red, (byte)green, (byte)blue);
        }

        internal static System.Windows.Input.Cursor CreateCursor(System.Uri uri, System.Drawing.Color newColor)
        {
            using var resource = System.Windows.Application.GetResourceStream(uri).Stream;
            using var bmp = new System.Drawing.Bitmap(resource);
            System.Drawing.Color clr;
            for (int i = 0; i < bmp.Width; i++)
            {
                for (int j = 0; j < bmp.Height; j++)
                {
                    clr = bmp.GetPixel(i, j);
                    //白色改成新色，保留透明度
                    if (clr.R == 255 && clr.G == 255 && clr.B == 255)
                    {
                        var clr1 = System.Drawing.Color.FromArgb(clr.A, newColor.R, newColor.G, newColor.B);
                        bmp.SetPixel(i, j, clr1);
                    }
                    //不透明的黑色改成透明度下的新色
                    else if (clr.A != 0 && clr.R == 0 && clr.G == 0 && clr.B == 0)
                    {
                        var clr2 = ColorBlend(clr, newColor);
                        bmp.SetPixel(i, j, clr2);
                    }
                    else
                        bmp.SetPixel(i, j, clr);
                }
            }
            // The header written below is 6 bytes and the single directory entry is 16 bytes, so
            // the PNG data starts at offset 22 and is copied whole after them. The hotspot is the
            // top-left pixel.
            using (var stream = new MemoryStream())
            {
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                var png = stream.ToArray();
                // size is the PNG byte count that the entry records as the image size.
                var size = png.GetLength(0);
                using (var cursor = new MemoryStream())
                {
                    cursor.Write(BitConverter.GetBytes((short)0), 0, 2);    ///所有光标都以ICONDIR的reserved以0开头
                    cursor.Write(BitConverter.GetBytes((short)2), 0, 2);    ///1表示图标，2表示光标
                    cursor.Write(BitConverter.GetBytes((short)1), 0, 2);    ///1个图标/光标
                    cursor.WriteByte(32);   ///32宽
                    cursor.WriteByte(32);   ///32高
                    cursor.WriteByte(0);    ///如果颜色来自调色板，则指定调色板中的颜色数
                    cursor.WriteByte(0);    ///保留字节，必须为零
                    cursor.Write(BitConverter.GetBytes((short)0), 0, 2);    ///热点x坐标，这些坐标是图像中“激活点”的位置。
                    cursor.Write(BitConverter.GetBytes((short)0), 0, 2);    ///hotspot y坐标
                    cursor.Write(BitConverter.GetBytes(size), 0, 4);   ///图像数据的大小（以字节为单位）
                    cursor.Write(BitConverter.GetBytes(22), 0, 4);  ///图像数据的文件偏移量（以字节为单位），ICONDIR（6Bytes）+ICONDIRENT (16Bytes)：
                    cursor.Write(png, 0, size);
                    cursor.Seek(0, SeekOrigin.Begin);
                    return new System.Windows.Input.Cursor(cursor);
                }
            }

        }

    }
}
