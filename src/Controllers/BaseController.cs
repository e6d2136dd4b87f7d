/*
 * Lazily creates one DBHelper that all controllers share through a static field, built from the
 * configured "SysUser" connection string or from a connection string the caller passes in.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.Mvc;
using EasyFramework.DBAccess;


namespace EasyFramework.Controllers
{
    public class BaseController : Controller
    {
        private static DBHelper dBHelper;

        protected static DBHelper GetDBHelper()
        {
            if (dBHelper != null)
            { 
                return dBHelper;
            }
            dBHelper = new DBHelper(ConfigurationManager.ConnectionStrings["SysUser"].ConnectionString);
            return dBHelper;
        }

        /// <summary>
        /// The argument only matters on the first call to either overload; once the helper exists,
        /// it is returned and sqlConnection is ignored.
        /// </summary>
        protected static DBHelper GetDBHelper(string sqlConnection)
        {
            if (dBHelper != null)
            {
                return dBHelper;
            }
            dBHelper = new DBHelper(sqlConnection);
            return dBHelper;
        }
    }
}
