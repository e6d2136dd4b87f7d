/*
 * At startup, loads log4net settings from the application's configuration, maps the default route
 * so an empty path reaches Users/List, and creates the Users table through BaseModel's shared
 * helper when it does not yet exist.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EasyFramework.Models;

namespace Example
{
    /// <summary>
    /// 示例应用：路由、log4net配置，以及建表
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Users", action = "List", id = UrlParameter.Optional });
            BaseModel.GetDBHelper().ExecuteNonQuery("IF OBJECT_ID('Users') IS NULL CREATE TABLE Users (Id INT IDENTITY(1,1) PRIMARY KEY, " +
                "Name NVARCHAR(50), Age INT, Birthday DATETIME, Salary DECIMAL(18,2))");
        }
    }
}
