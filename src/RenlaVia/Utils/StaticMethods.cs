/*
 * Gathers shared helpers: culture-dependent resource lookup, Unix timestamps,
 * line-against-rectangle geometry, hex dumping and hex colour parsing. Culture is chosen the same
 * way everywhere: a current thread culture of exactly zh-CN selects the zh-CN resources, and any
 * other culture falls back to en-US. In the geometry helpers, GetIntersection finds which edge a
 * segment crosses, the side overload computes the crossing point, and IntersectWithCorner checks
 * whether that point is near a corner. A point that cannot be computed is (double.MinValue,
 * double.MinValue).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;

namespace RenlaVia.Utils
{
    internal static class StaticMethods
    {
        /// <summary>
        /// Looks the key up through the running application's resources. When nothing is found, a
        /// fixed fallback text is returned instead of null.
        /// </summary>
        internal static string GetResource(string res)
        {
            var obj = Application.Current.TryFindResource(res);
            if (obj != null)
                return obj.ToString();
            return "String Resource Not Defined";
        }

        /// <summary>
        /// Copies each source entry into target by key, so on a shared key the source value
        /// replaces the target's.
        /// </summary>
        private static void MergeDictionaries(ref ResourceDictionary target, ResourceDictionary source)
        {
            if (source != null)
                foreach (DictionaryEntry rd in source)
                    target[rd.Key] = rd.Value;
        }

        /// <summary>
        /// Builds the string dictionary for the current culture and copies the general theme
        /// entries into it. A key defined in both ends up with the theme's value.
        /// </summary>
        internal static ResourceDictionary GetResourceDictionary()
        {
            var culture = Thread.CurrentThread.CurrentCulture.Name;
            var culture_uri = "pack://application:,,,/Resources/en-US/Dictionary.xaml";
            if (culture =="zh-CN")
                culture_uri = "pack://application:,,,/Resources/zh-CN/Dictionary.xaml";

            var rd1 = new ResourceDictionary()
            {
                Source = new Uri(culture_uri)
            };
            var rd2 = new ResourceDictionary()
            {
                Source = new Uri("pack://application:,,,/Resources/Styles/ThemeGeneral.xaml")
            };
            MergeDictionaries(ref rd1, rd2);
            return rd1;
        }

        /// <summary>
        /// Returns a relative file path, while GetBinaryUri returns the pack URI form of the same
        /// location.
        /// </summary>
        internal static string GetBinaryPath(string res)
        {
            var culture = Thread.CurrentThread.CurrentCulture.Name;
            var culturePath = "Resources\\en-US\\";
            if (culture == "zh-CN")
                culturePath = "Resources\\zh-CN\\";
            return culturePath + res;
        }

        internal static string GetBinaryUri(string res)
        {
            var culture = Thread.CurrentThread.CurrentCulture.Name;
            var culturePath = "pack://application:,,,/Resources/en-US/";
            if (culture == "zh-CN")
                culturePath = "pack://application:,,,/Resources/zh-CN/";
            return culturePath + res;
        }

        internal static string GetRootResourceUri(string res)
        {
            return "pack://application:,,,/Resources/"+res;
        }

        internal static string GetImageResourceUri(string res)
        {
            return "pack://application:,,,/Resources/Images/" + res;
        }

        internal static string GetResourceQrLogoUri(string res)
        {
            return "pack://application:,,,/Resources/QrLogo/" + res;
        }
        /// <summary>
        /// Counts from the Unix epoch in UTC. Convert.ToUInt64 rounds to the nearest whole number,
        /// so 1.6 seconds gives 2.
        /// </summary>
        internal static ulong GetTimeStamp(bool msec = false)
        {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            if (msec)
            {
                return Convert.ToUInt64(ts.TotalMilliseconds);
            }
            else
            {
                return Convert.ToUInt64(ts.TotalSeconds);
            }
        }

        internal static DateTime ConvertTimeStampToDateTime(ulong timeStamp)
        {
            // The seconds are added to the epoch in UTC and the moment is then converted, so the
            // result is local wall-clock time with that moment's offset.
            return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1).AddSeconds(timeStamp));
        }

        /// <summary>
        /// Two segments intersect when their bounding boxes overlap and neither segment has both
        /// endpoints strictly on one side of the other's line. A product of cross products is
        /// positive only in that same-side case, so a touching endpoint, where the product is zero,
        /// still counts. Example: (0,0)-(2,2) against (0,2)-(2,0) gives products of -16, so the
        /// result is true.
        /// </summary>
        internal static bool IsIntersection(LineSegment l1, LineSegment l2)
        {
            if (!(Math.Max(l1.x1, l1.x2) >= Math.Min(l2.x1, l2.x2) &&
                Math.Max(l1.y1, l1.y2) >= Math.Min(l2.y1, l2.y2) &&
                Math.Max(l2.x1, l2.x2) >= Math.Min(l1.x1, l1.x2) && Math.Max(l2.y1, l2.y2) >= Math.Min(l1.y1, l1.y2)))
                return false;
            if (((l1.x1 - l2.x1) * (l2.y2 - l2.y1) - (l1.y1 - l2.y1) * (l2.x2 - l2.x1)) * ((l1.x2 - l2.x1) * (l2.y2 - l2.y1) - (l1.y2 - l2.y1) * (l2.x2 - l2.x1)) > 0)
                return false;
            if (((l2.x1 - l1.x1) * (l1.y2 - l1.y1) - (l2.y1 - l1.y1) * (l1.x2 - l1.x1)) * ((l2.x2 - l1.x1) * (l1.y2 - l1.y1) - (l2.y2 - l1.y1) * (l1.x2 - l1.x1)) > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Maps a side to a Chinese label, and None or any other value gets the non-edge label.
        /// </summary>
        internal static string GetSideName(IntersectionSide side)
        {
            switch (side)
            {
                case IntersectionSide.Left: return "左边";
                case IntersectionSide.Right: return "右边";
                case IntersectionSide.Top: return "顶部";
                case IntersectionSide.Buttom: return "底部";
            }
            return "非边界";
        }

        /// <summary>
        /// Converts the GDI rectangle to a WPF Rect and tests the edges in the order Left, Top,
        /// Right, Buttom. The first hit wins, so a line crossing two edges reports the earlier one
        /// in that order.
        /// </summary>
        internal static IntersectionSide GetIntersection(Point p1, Point p2, System.Drawing.Rectangle rect)
        {
            var bound = new System.Windows.Rect();
            bound.X = rect.X;
            bound.Y = rect.Y;
            bound.Width = rect.Width;
            bound.Height = rect.Height;
            var l1 = new LineSegment(p1, p2);
            var l2 = new LineSegment(bound,IntersectionSide.Left);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Left;
            l2 = new LineSegment(bound, IntersectionSide.Top);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Top;
            l2 = new LineSegment(bound, IntersectionSide.Right);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Right;
            l2 = new LineSegment(bound, IntersectionSide.Buttom);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Buttom;
            return IntersectionSide.None;

        }

        internal static IntersectionSide GetIntersection(Point p1, Point p2, Rect bound)
        {
            var l1 = new LineSegment(p1, p2);
            var l2 = new LineSegment(bound, IntersectionSide.Left);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Left;
            l2 = new LineSegment(bound, IntersectionSide.Top);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Top;
            l2 = new LineSegment(bound, IntersectionSide.Right);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Right;
            l2 = new LineSegment(bound, IntersectionSide.Buttom);
            if (IsIntersection(l1, l2))
                return IntersectionSide.Buttom;
            return IntersectionSide.None;
        }

        /// <summary>
        /// Builds the chosen edge's two endpoints, with the right and bottom edges at X + Width and
        /// Y + Height, and intersects the segment's line with that edge's line. A side outside the
        /// four edges gives the sentinel point.
        /// </summary>
        internal static Point GetIntersection(Point p1, Point p2, System.Drawing.Rectangle rect, IntersectionSide side)
        {
            var p3 = new Point();
            var p4 = new Point();
            switch (side)
            {
                case IntersectionSide.Left:
                    p3.X = rect.X; p3.Y = rect.Y;
                    p4.X = rect.X; p4.Y = rect.Y + rect.Height;
                    break;
                case IntersectionSide.Top:
                    p3.X = rect.X; p3.Y = rect.Y;
                    p4.X = rect.X + rect.Width; p4.Y = rect.Y;
                    break;
                case IntersectionSide.Right:
                    p3.X = rect.X + rect.Width; p3.Y = rect.Y;
                    p4.X = rect.X + rect.Width; p4.Y = rect.Y + rect.Height;
                    break;
                case IntersectionSide.Buttom:
                    p3.X = rect.X; p3.Y = rect.Y + rect.Height;
                    p4.X = rect.X + rect.Width; p4.Y = rect.Y + rect.Height;
                    break;
                default: return new Point(double.MinValue, double.MinValue);
            }
            return GetIntersection(p1, p2, p3, p4);
        }

        /// <summary>
        /// Uses the determinant formula for two infinite lines, so the point may lie beyond either
        /// segment. Parallel lines give a zero denominator, and the sentinel is returned unchanged.
        /// Example: (0,0)-(2,2) against (0,2)-(2,0) gives a denominator of 8 and the point (1,1).
        /// </summary>
        internal static Point GetIntersection(Point p1, Point p2, Point p3, Point p4)
        {
            Point p=new Point();
            p.X = double.MinValue;
            p.Y = double.MinValue;
            double x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y, x3 = p3.X, y3 = p3.Y, x4 = p4.X, y4 = p4.Y;
            var denominatorX = (x3 - x4) * (y1 - y2) - (x1 - x2) * (y3 - y4);
            var denominatorY = (y1 - y2) * (x3 - x4) - (x1 - x2) * (y3 - y4);

            if (denominatorX != 0 && denominatorX != 0 )
            {
                p.X = ((x1 - x2) * (x3 * y4 - x4 * y3) - (x3 - x4) * (x1 * y2 - x2 * y1)) / denominatorX;
                p.Y = ((y1 - y2) * (x3 * y4 - x4 * y3) - (x1 * y2 - x2 * y1) * (y3 - y4)) / denominatorY;
            }
            return p;
        }



        /// <summary>
        /// Reports whether the line meets the given edge within corner units of either end of that
        /// edge. Example: for an edge spanning Y 0 to 100 with corner 10, a crossing at Y 5 or 95
        /// is near a corner and one at Y 50 is not. A sentinel point, or a side other than the four
        /// edges, gives false.
        /// </summary>
        internal static bool IntersectWithCorner(Point p1, Point p2, System.Drawing.Rectangle rect,
            IntersectionSide side, double corner)
        {
           var p= GetIntersection(p1, p2, rect, side);
            if (p.X == double.MinValue || p.Y == double.MinValue)
                return false;
            switch (side)
            {
                case IntersectionSide.Left:
                case IntersectionSide.Right:
                    if (p.Y <= rect.Y + corner || p.Y >= rect.Y + rect.Height - corner)
                        return true;
                    break;
                case IntersectionSide.Top:
                case IntersectionSide.Buttom:
                    if (p.X <= rect.X + corner || p.X >= rect.X + rect.Width - corner)
                        return true;
                    break;
            }
            return false;


        }

        /// <summary>
        /// The right and bottom edges are taken at X + Width - 1 and Y + Height - 1, as for pixel
        /// rectangles. Coordinates are compared exactly, so a point must sit on a line, not just
        /// near it.
        /// </summary>
        internal static bool IsOnSideLine(Point pt, Rect rect)
        {
            if (pt.X == rect.X || pt.Y == rect.Y || pt.X == rect.X + rect.Width - 1 || pt.Y == rect.Y + rect.Height - 1)
                return true;
            return false;
        }

        /// <summary>
        /// Same test for a GDI rectangle, except that the point's coordinates are truncated to
        /// integers first, so X 10.7 counts as on an edge at X 10.
        /// </summary>
        internal static bool IsOnSideLine(Point pt, System.Drawing.Rectangle rect)
        {
            if ((int)pt.X == rect.X || (int)pt.Y == rect.Y || (int)pt.X == (rect.X + rect.Width) - 1 || (int)pt.Y == (rect.Y + rect.Height) - 1)
                return true;
            return false;
        }

        /// <summary>
        /// Writes each byte as two upper-case hex digits separated by single spaces, and adds two
        /// more spaces after every eighth byte. Groups of eight are therefore split by three
        /// spaces: bytes 0 to 8 give "00 01 02 03 04 05 06 07   08".
        /// </summary>
        internal static string ByteDump(byte[] data)
        {
            var parts = new string[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if ((i & 0x07) == 7)
                {
                    parts[i] = data[i].ToString("X2") + "  ";
                }
                else
                {
                    parts[i] = data[i].ToString("X2");
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Looks in the executing assembly's ".g" resource set, matching the path in lower case
        /// against its keys.
        /// </summary>
        internal static bool ResourceExists(string resourcePath)
        {
            return ResourceExists(Assembly.GetExecutingAssembly(), resourcePath);
        }

        private static bool ResourceExists(Assembly assembly, string resourcePath)
        {
            var resourcePaths = GetResourcePaths(assembly);
            return resourcePaths.Contains(resourcePath.ToLowerInvariant());
        }

        /// <summary>
        /// Keys are yielded lazily. The finally block releases the manager once enumeration ends or
        /// is stopped, as happens when Contains finds a match.
        /// </summary>
        private static IEnumerable<object> GetResourcePaths(Assembly assembly)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            var resourceName = assembly.GetName().Name + ".g";
            var resourceManager = new ResourceManager(resourceName, assembly);

            try
            {
                var resourceSet =
                    resourceManager.GetResourceSet(culture, true, true);
                foreach (DictionaryEntry resource in resourceSet)
                    yield return resource.Key;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
        }

        /// <summary>
        /// The lookup string places the upper-case hex letters at 10-15 and the lower-case ones at
        /// 16-21, and subtracting 6 brings the lower-case ones back to 10-15, so 'b' gives 11.
        /// </summary>
        private static byte toByte(char c)
        {
            var result = (byte)("0123456789ABCDEFabcdef".IndexOf(c));
            if (result >= 16)
                result -= 6;
            return result;
        }

        /// <summary>
        /// A nine-character string is read as #AARRGGBB and anything else as #RRGGBB. The first
        /// character is skipped, and each following pair becomes one byte with the high digit
        /// shifted left four bits. Example: "#FF336699" gives alpha 255 and channels 51, 102, 153.
        /// </summary>
        internal static System.Windows.Media.Color StringToColor(string colorStr)
        {
            if (colorStr.Length == 9)
            {
                var bytes = new byte[4];
                for (var i = 0; i < 4; ++i)
                {
                    var digits = colorStr.Substring(i * 2 + 1, 2).ToCharArray();

                    var high = toByte(digits[0]);
                    var low = toByte(digits[1]);

                    bytes[i] = (byte)(low | high << 4);
                }
                return System.Windows.Media.Color.FromArgb(bytes[0], bytes[1], bytes[2], bytes[3]);
            }
            else
            {
                var bytes = new byte[3];
                for (var i = 0; i < 3; ++i)
                {
                    var digits = colorStr.Substring(i * 2 + 1, 2).ToCharArray();

                    var high = toByte(digits[0]);
                    var low = toByte(digits[1]);

                    bytes[i] = (byte)(low | high << 4);
                }
                return System.Windows.Media.Color.FromRgb(bytes[0], bytes[1], bytes[2]);
            }
        }

    }
}
