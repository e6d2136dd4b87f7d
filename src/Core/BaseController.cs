/*
 * Gives MVC controllers the database helper shared with the models, plus a check for phone or
 * tablet clients based on the request's user agent.
 */
using EasyFramework.DBAccess;
using EasyFramework.Models;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace EasyFramework.Core
{
    /// <summary>
    /// 控制器基类
    /// </summary>
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// 获取数据库类
        /// </summary>
        /// <returns></returns>
        public static DBHelper GetDBHelper()
        {
            return BaseModel.GetDBHelper();
        }

        /// <summary>
        /// 判断是否为平板电脑或者手机访问
        /// </summary>
        /// <returns></returns>
        public bool IsMobile()
        {
            // A missing User-Agent header becomes an empty string so the Contains checks below
            // cannot throw.
            string userAgent = Request.UserAgent ?? string.Empty;
            // Any one match is enough, whether a substring of the agent or the browser
            // capabilities.
            return userAgent.Contains("Android") || userAgent.Contains("iPhone") ||
                Request.Browser.IsMobileDevice || userAgent.Contains("Mobile");
        }
    }
}
