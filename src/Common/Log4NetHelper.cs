using System;
using log4net;
using System.Web;
using System.Reflection;

namespace EasyFramework.Common
{
    /// <summary>
    /// Log4Net日志类
    /// </summary>
    public class Log4NetHelper
    {
        /// <summary>
        /// Log4Net的日志操作对象
        /// </summary>
        static ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Debug调试信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        public static void Debug(object msg)
        {
            // All methods share one logger. It is created in a static field initializer, where the
            // current method is the type's static constructor, so entries are recorded under
            // Log4NetHelper's name rather than the calling class.
            log.Debug(msg);
        }

        /// <summary>
        /// Debug调试信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        /// <param name="e">错误信息</param>
        public static void Debug(object msg, Exception e)
        {
            // Passing the exception separately, not inside msg, lets log4net render its type,
            // message and stack trace through the configured layout.
            log.Debug(msg, e);
        }

        /// <summary>
        /// Info一般信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        public static void Info(object msg)
        {
            log.Info(msg);
        }

        /// <summary>
        /// Info一般信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        /// <param name="e">错误信息</param>
        public static void Info(object msg, Exception e)
        {
            log.Info(msg, e);
        }

        /// <summary>
        /// Warn警告信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        public static void Warn(object msg)
        {
            log.Warn(msg);
        }

        /// <summary>
        /// Warn警告信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        /// <param name="e">错误信息</param>
        public static void Warn(object msg, Exception e)
        {
            log.Warn(msg, e);
        }

        /// <summary>
        /// Error严重错误信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        public static void Error(object msg)
        {
            // DBHelper and BaseModel log every exception they swallow at this level, together with
            // the SQL text.
            log.Error(msg);
        }

        /// <summary>
        /// Error严重错误信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        /// <param name="e">错误信息</param>
        public static void Error(object msg, Exception e)
        {
            log.Error(msg, e);
        }

        /// <summary>
        /// Fatal致命错误信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        public static void Fatal(object msg)
        {
            log.Fatal(msg);
        }

        /// <summary>
        /// Fatal致命错误信息
        /// </summary>
        /// <param name="msg">错误信息或对象名</param>
        /// <param name="e">错误信息</param>
        public static void Fatal(object msg, Exception e)
        {
            log.Fatal(msg, e);
        }
    }
}
