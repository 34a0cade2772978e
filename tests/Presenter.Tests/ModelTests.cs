using System;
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
            var feature = new Feature(new byte[] { 0, 0, 0, func3 });
            Assert.Contains("无痕标注" + tier, feature.FeatureInfo());
            Assert.True(feature.AnnotationEnable());
            Assert.False(feature.WhiteboardEnable());
        }

        [Fact]
        public void FeatureWithoutDataHasTheDefaultCapabilities()
        {
            var feature = new Feature(null);
            Assert.True(feature.LaserEnable());
            Assert.True(feature.SilenceEnable());
            Assert.Equal(FeatureAppVersion.Advance, feature.AnnotationVersion());
        }

        [Fact]
        public void HotKeyEventNamesIgnoreTheLockBit()
        {
            var locked = new HotKeyEvent((byte)(HotKeyEvent.LONG_PRESS | 0x80));
            Assert.True(locked.IsLocked());
            Assert.Equal("LPress", locked.Name());
            Assert.Equal("Unknow", new HotKeyEvent((byte)(HotKeyEvent.CLICK | 0x20)).Name());
            Assert.True(new HotKeyEvent(0x20).IsMacos());
        }

        [Fact]
        public void SegmentsIntersectWhenTheyCrossOrTouch()
        {
            var diagonal = new LineSegment { x1 = 0, y1 = 0, x2 = 2, y2 = 2 };
            Assert.True(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 0, y1 = 2, x2 = 2, y2 = 0 }));
            Assert.True(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 2, y1 = 2, x2 = 3, y2 = 5 }));
            Assert.False(StaticMethods.IsIntersection(diagonal, new LineSegment { x1 = 1, y1 = 0, x2 = 3, y2 = 2 }));
        }
    
        [Fact]
        public void LoggerWritesEachLineToTheDaysFile()
        {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + typeof(Logger).Assembly.GetName().Name + "\\logs\\" + string.Format(".\\{0:yyyyMMdd}.log", DateTime.Now);
            var logger = new Logger();
            try
            {
                logger.WriteLine("logged line");
                logger.Flush();
                logger.Close();
                Assert.Contains("] logged line", File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
