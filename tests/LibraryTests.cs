/*
 * Unit tests that need no database: SQL type-name mapping in MSDBType, one log event per level
 * from Log4NetHelper, and mobile detection in Core.BaseController fed by fake request objects.
 * TestLog sends all log4net output to an in-memory appender that these and the database tests
 * read, and the assembly attribute turns off parallel runs, so tests sharing that appender and the
 * TestUsers table never interleave.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EasyFramework.Common;
using EasyFramework.Core.Enum;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyFramework.Tests
{
    /// <summary>
    /// 测试用的log4net配置：所有日志进入内存
    /// </summary>
    public static class TestLog
    {
        /// <summary>
        /// The initializer runs when TestLog is first touched; tests call Clear before acting,
        /// which forces configuration before anything is logged and drops events left by earlier
        /// tests.
        /// </summary>
        public static readonly MemoryAppender Appender = Configure();

        private static MemoryAppender Configure()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            return appender;
        }
    }

    public class LibraryTests
    {
        [Fact]
        public void MSDBTypeMapsSqlTypeNames()
        {
            // Names pair position by position with both expected arrays: money maps to
            // SqlDbType.Decimal but to double, varbinary to SqlDbType.Binary but to string, and
            // the unlisted xml falls back to VarChar and string.
            var names = new[] { "float", "real", "money", "int", "tinyint", "bit", "datetime", "nvarchar", "varchar", "bigint", "varbinary", "uniqueidentifier", "decimal", "xml" };
            Assert.Equal(new[] { SqlDbType.Float, SqlDbType.Real, SqlDbType.Decimal, SqlDbType.Int, SqlDbType.TinyInt, SqlDbType.Bit,
                SqlDbType.DateTime, SqlDbType.NVarChar, SqlDbType.VarChar, SqlDbType.BigInt, SqlDbType.Binary, SqlDbType.UniqueIdentifier, SqlDbType.Decimal, SqlDbType.VarChar },
                names.Select(MSDBType.GetMSDBType).ToArray());
            Assert.Equal(new[] { typeof(double), typeof(double), typeof(double), typeof(int), typeof(int), typeof(bool),
                typeof(DateTime), typeof(string), typeof(string), typeof(long), typeof(string), typeof(string), typeof(decimal), typeof(string) },
                names.Select(MSDBType.GetTypeBySqlTypeName).ToArray());
        }

        [Fact]
        public void Log4NetHelperLogsEachLevel()
        {
            var e = new InvalidOperationException();
            TestLog.Appender.Clear();
            Log4NetHelper.Debug("d");
            Log4NetHelper.Debug("d", e);
            Log4NetHelper.Info("i");
            Log4NetHelper.Info("i", e);
            Log4NetHelper.Warn("w");
            Log4NetHelper.Warn("w", e);
            Log4NetHelper.Error("e");
            Log4NetHelper.Error("e", e);
            Log4NetHelper.Fatal("f");
            Log4NetHelper.Fatal("f", e);
            var events = TestLog.Appender.PopAllEvents();
            // Each overload logs exactly one event at its own level, in call order; only overloads
            // given an exception attach it, so ExceptionObject alternates null and e.
            Assert.Equal(new[] { Level.Debug, Level.Debug, Level.Info, Level.Info, Level.Warn, Level.Warn, Level.Error, Level.Error, Level.Fatal, Level.Fatal },
                events.Select(x => x.Level));
            Assert.Equal("ddiiwweeff", string.Concat(events.Select(x => x.RenderedMessage)));
            Assert.Equal(new[] { null, e, null, e, null, e, null, e, null, e }, events.Select(x => x.ExceptionObject));
        }

        [Fact]
        public void IsMobileChecksUserAgentAndBrowser()
        {
            // Phone and tablet agents must count as mobile with the browser flag off, an agent
            // paired with the flag on must count too, and a desktop or null agent must give false,
            // the null without throwing.
            Assert.True(IsMobile("Mozilla/5.0 (Linux; Android 13; Pixel 7)", false));
            Assert.True(IsMobile("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X)", false));
            Assert.True(IsMobile("Mozilla/5.0 (iPad; CPU OS 17_0) Mobile/15E148", false));
            Assert.True(IsMobile("Opera/9.80 (J2ME/MIDP)", true));
            Assert.False(IsMobile("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Chrome/120.0", false));
            Assert.False(IsMobile(null, false));
        }

        private static bool IsMobile(string userAgent, bool mobileBrowser)
        {
            var controller = new PageController();
            // MVC's Controller reads Request through ControllerContext.HttpContext, so this fake
            // context is enough to hand IsMobile the fake request.
            controller.ControllerContext = new ControllerContext(new FakeContext(new FakeRequest(userAgent, mobileBrowser)), new RouteData(), controller);
            return controller.IsMobile();
        }

        private class PageController : Core.BaseController
        {
        }

        /// <summary>
        /// HttpContextBase and the other request bases throw NotImplementedException from members
        /// not overridden, so any read by IsMobile beyond Request, UserAgent, Browser and
        /// IsMobileDevice would throw.
        /// </summary>
        private class FakeContext : HttpContextBase
        {
            private readonly HttpRequestBase request;

            public FakeContext(HttpRequestBase request)
            {
                this.request = request;
            }

            public override HttpRequestBase Request => request;
        }

        private class FakeRequest : HttpRequestBase
        {
            private readonly string userAgent;
            private readonly bool mobileBrowser;

            public FakeRequest(string userAgent, bool mobileBrowser)
            {
                this.userAgent = userAgent;
                this.mobileBrowser = mobileBrowser;
            }

            public override string UserAgent => userAgent;

            public override HttpBrowserCapabilitiesBase Browser => new FakeBrowser(mobileBrowser);
        }

        private class FakeBrowser : HttpBrowserCapabilitiesBase
        {
            private readonly bool mobile;

            public FakeBrowser(bool mobile)
            {
                this.mobile = mobile;
            }

            public override bool IsMobileDevice => mobile;
        }
    }
}
