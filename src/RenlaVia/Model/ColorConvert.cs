/*
 * Builds WPF brushes and colours: a radial glow that fades a colour to transparent, and lightness
 * changes made by converting RGB to HSL and back. AdjustBrightness calls RgbToHsl, scales the
 * lightness, then calls HslToRgb, which uses hue2rgb for each channel.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace RenlaVia.Model
{
    class ColorConvert
    {
        /// <summary>
        /// The brush is solid from the centre to offset 0.1 and fades to a fully transparent copy
        /// of the same colour by 0.5, or by 0.8 when demo is set. With centre 0.5 and radius 1 in
        /// relative units, offset 0.5 falls on the edge of the bounding box along each axis.
        /// </summary>
        internal static RadialGradientBrush GetRadialGradientBrush(Color color,bool demo=false)
        {
            Color color1 = Color.FromArgb(0x00, color.R, color.G, color.B); // Transparent
            RadialGradientBrush brush = new RadialGradientBrush();

            brush.GradientOrigin = new System.Windows.Point(0.5, 0.5);
            brush.Center = new System.Windows.Point(0.5, 0.5);
            brush.RadiusX = 1;
            brush.RadiusY = 1;
            brush.GradientStops = new GradientStopCollection(3); // Add GradientStop objects
            brush.GradientStops.Add(new GradientStop(color, 0.0));
            brush.GradientStops.Add(new GradientStop(color, 0.1));
            if (demo)
                brush.GradientStops.Add(new GradientStop(color1, 0.8));
            else
                brush.GradientStops.Add(new GradientStop(color1, 0.5));

            return brush;
        }

        /// <summary>
        /// ratio scales lightness: above 1 lightens, below 1 darkens. Nothing is clamped, so
        /// results stay valid only while lightness × ratio ≤ 1.
        /// </summary>
        internal static Color AdjustBrightness(Color color, double ratio)
        {
          
            // The input's alpha is not carried over, because FromRgb returns an opaque colour.
            // Example: pure red at ratio 0.5 has its lightness of 0.5 scaled to 0.25, and it comes
            // back as (127, 0, 0).
            double[] hsl = new double[3];
            byte[] rgb = new byte[3];
            RgbToHsl(color.R, color.G, color.B, hsl);
            hsl[2] *= ratio;
            HslToRgb(hsl[0], hsl[1], hsl[2], rgb);
            return Color.FromRgb(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>
        /// The output is stored as H, S, L, all in 0-1. Pure red (255,0,0) gives (0, 1, 0.5).
        /// </summary>
        internal static void RgbToHsl(byte r, byte g, byte b, double[] hsl)
        {

            double dr = (double)r / 255;
            double dg = (double)g / 255;
            double db = (double)b / 255;

            double max = threeway_max(dr, dg, db);
            double min = threeway_min(dr, dg, db);
            double h = 0;
            double s = 0;
            double l = (max + min) / 2;

            // Equal channels are a grey, which has no hue or saturation.
            if (max == min)
            {
                h = s = 0;
            }
            else
            {
                double d = max - min;
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                // Hue is first found in sixths of the circle from whichever channel is largest,
                // then divided by 6. For pure green (0,255,0) this gives 2, then 1/3.
                if (max == dr)
                    h = (dg - db) / d + (dg < db ? 6 : 0);
                else if (max == dg)
                    h = (db - dr) / d + 2;
                else if (max == db)
                    h = (dr - dg) / d + 4;

                h = h / 6;
            }
            hsl[0] = h;
            hsl[1] = s;
            hsl[2] = l;
        }

        internal static void HslToRgb(double h, double s, double l, byte[] rgb)
        {
            double r, g, b;
            if (s == 0)
            {
                r = l;
                g = l;
                b = l;
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;

                r = hue2rgb(p, q, h + 1.0 / 3);
                g = hue2rgb(p, q, h);
                b = hue2rgb(p, q, h - 1.0 / 3);
            }

            // The cast truncates rather than rounds, so 0.5 becomes 127, not 128.
            rgb[0] = (byte)(r * 255);
            rgb[1] = (byte)(g * 255);
            rgb[2] = (byte)(b * 255);
        }

        static double threeway_max(double a, double b, double c)
        {
            return Math.Max(a, Math.Max(b, c));
        }

        static double threeway_min(double a, double b, double c)
        {
            return Math.Min(a, Math.Min(b, c));
        }

        /// <summary>
        /// t is wrapped into 0-1 once, which is enough for the ±1/3 shifts that HslToRgb applies to
        /// a hue already in 0-1.
        /// </summary>
        static double hue2rgb(double p, double q, double t)
        {
            if (t < 0)
                t += 1;
            if (t > 1)
                t -= 1;
            if (t < 1.0 / 6)
                return p + (q - p) * 6 * t;
            if (t < 1.0 / 2)
                return q;
            if (t < 2.0 / 3)
                return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

    }
}
