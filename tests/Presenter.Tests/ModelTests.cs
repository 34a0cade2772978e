/*
 * Tests model and utility classes directly: feature bytes, hot-key event codes, JSON for log
 * lines, timestamp conversion, segment intersection and the file logger. Each test builds its
 * input in place and checks results through public methods. Two tests change process-wide state,
 * the TZ variable and a log file on disk, and undo it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RenlaVia.Device;
using RenlaVia.Model;
using RenlaVia.Model.HotKey;
using RenlaVia.Utils;
using Xunit;

namespace Presenter.Tests
{
    public class ModelTests
    {
        [Theory]
        [InlineData(0x41, "(基础版)")]
        [InlineData(0x43, "(进阶版)")]
        [InlineData(0x42, "(高级版)")]
        [InlineData(0x44, "(专业版)")]
        [InlineData(0x4F, "(未定义)")]
        public void FeatureNamesTheAppTier(byte func3, string tier)
        {
            // Only the fourth byte varies between cases, and it selects the tier label. Every
            // tier, including 0x4F with the undefined label, still enables annotation but not the
            // whiteboard.
            var feature = new Feature(new byte[] { 0, 0, 0, func3 });
            Assert.Contains("无痕标注" + tier, feature.FeatureInfo());
            Assert.True(feature.AnnotationEnable());
            Assert.False(feature.WhiteboardEnable());
        }

        [Fact]
        public void FeatureWithoutDataHasTheDefaultCapabilities()
        {
            // Null data checks the fallback: laser and silence stay enabled and annotation reports
            // Advance.
            var feature = new Feature(null);
            Assert.True(feature.LaserEnable());
            Assert.True(feature.SilenceEnable());
            Assert.Equal(FeatureAppVersion.Advance, feature.AnnotationVersion());
        }

        [Fact]
        public void HotKeyEventNamesIgnoreTheLockAndOperatingSystemBits()
        {
            // The 0x80 bit sets IsLocked, but Name still returns "LPress", so the name lookup
            // masks that bit out.
            var locked = new HotKeyEvent((byte)(HotKeyEvent.LONG_PRESS | 0x80));
            Assert.True(locked.IsLocked());
            Assert.Equal("LPress", locked.Name());
            var macos = new HotKeyEvent((byte)(HotKeyEvent.CLICK | 0x20));
            Assert.Equal("Click", macos.Name());
            Assert.Equal("点击", macos.Description());
            Assert.True(macos.IsMacos());
            // 0x60 contains the 0x20 bit, yet IsMacos is false, so the check depends on more than
            // that single bit.
            Assert.False(new HotKeyEvent(0x60).IsMacos());
        }

        [Fact]
        public void LogLinesWithControlCharactersMakeValidJson()
        {
            // The first entry holds quotes, a tab, CRLF and a backslash. Parsing the result with
            // System.Text.Json shows they were escaped, because the same string comes back.
            string json = LogCollect.ListToJson(new List<string> { "a \"b\"\tc\r\nd\\", "x" });
            var lines = System.Text.Json.JsonDocument.Parse(json).RootElement;
            Assert.Equal("a \"b\"\tc\r\nd\\", lines[0].GetString());
            Assert.Equal(1, lines.GetArrayLength());
        }

        [Fact]
        public void ATimestampTakesTheOffsetOfItsOwnDate()
        {
            // TZ is saved so the finally block can restore it, even when it was null. The expected
            // hour depends on the offset in force on the timestamp's July date, not on today's
            // offset.
            string zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
                // Clearing the cache makes the new TZ take effect; otherwise the previously cached
                // local zone could still be used.
                TimeZoneInfo.ClearCachedData();
                // 2024-07-01 12:00 UTC is 14:00 summer time in Berlin.
                Assert.Equal(new DateTime(2024, 7, 1, 14, 0, 0), StaticMethods.ConvertTimeStampToDateTime(1719835200));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Clearing again after the restore keeps later tests from seeing Berlin.
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void SegmentsIntersectWhenTheyCrossOrTouch()
        {
            // The diagonal runs from (0,0) to (2,2). The anti-diagonal crosses it at (1,1). The
            // segment starting at (2,2) only touches an endpoint and still counts. The segment
            // from (1,0) to (3,2) is parallel and one unit off, so it never meets it.
            var diagonal = new LineSegment { x1 = 0, y1 = 0, x2 = 2, y2 = 2 };
            Assert.True(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 0, y1 = 2, x2 = 2, y2 = 0 }));
            Assert.True(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 2, y1 = 2, x2 = 3, y2 = 5 }));
            Assert.False(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 1, y1 = 0, x2 = 3, y2 = 2 }));
        }
    
        [Fact]
        public void LoggerWritesEachLineToTheDaysFile()
        {
            // The path is local app data, the assembly name, a logs folder and today's date as
            // yyyyMMdd.log.
            string file = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + typeof(Logger).Assembly.GetName().Name + "\\logs\\" + string.Format(".\\{0:yyyyMMdd}.log", DateTime.Now);
            var logger = new Logger();
            try
            {
                logger.WriteLine("logged line");
                logger.Flush();
                // Flushing and closing first puts the line on disk and releases the file. The line
                // is expected after a prefix ending in "]".
                logger.Close();
                Assert.Contains("] logged line", File.ReadAllText(file));
            }
            finally
            {
                // The file is deleted even on failure, so a stale file cannot let a later run
                // pass.
                File.Delete(file);
            }
        }
    }
}
