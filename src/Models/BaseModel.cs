/*
 * Maps model classes to SQL Server tables through attributes and reflection: ModelAttribute on the
 * class gives table and primary key, ModelProperty on each property gives its column type. Save,
 * Delete, LoadById and GetObjects build SQL from that metadata and run it through one DBHelper
 * built lazily from a config file beside the assembly and then shared. Save picks Insert or Update
 * by whether the key still holds its type's default, and Insert writes the new identity back into
 * the key property.
 */
using EasyFramework.Attr;
using EasyFramework.Common;
using EasyFramework.Core.Enum;
using EasyFramework.DBAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;

namespace EasyFramework.Models
{
    /// <summary>
    /// Model基类
    /// </summary>
    [Serializable]
    public abstract class BaseModel
    {
        /// <summary>
        /// Shared by every model and by BaseController; stays null until the config file has been
        /// read successfully once.
        /// </summary>
        private static DBHelper dBHelper;

        /// <summary>
        /// 获取数据库类
        /// </summary>
        /// <returns></returns>
        public static DBHelper GetDBHelper()
        {
            try
            {
                // Once built, the helper is reused, so later edits to the config file take effect
                // only in a new process.
                if (dBHelper != null) return dBHelper;
                // CodeBase is a file URI; its path is unescaped so that, for example, %20 becomes
                // a real space before the directory is taken.
                UriBuilder currentAssembly = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var config = System.Xml.Linq.XDocument.Load(Path.GetDirectoryName(Uri.UnescapeDataString(currentAssembly.Path)) + "/EasyFramework.config");
                // Only add elements under appSettings are read; other keys are ignored, and a key
                // that appears twice keeps its last value.
                var elements = config.Root.Element("appSettings").Elements("add");
                string dataSource = string.Empty, initialCatalog = string.Empty, userID = string.Empty, password = string.Empty;
                foreach (var element in elements)
                {
                    switch (element.Attribute("key").Value)
                    {
                        case "DataSource":
                            dataSource = element.Attribute("value").Value;
                            break;
                        case "InitialCatalog":
                            initialCatalog = element.Attribute("value").Value;
                            break;
                        case "UserID":
                            userID = element.Attribute("value").Value;
                            break;
                        case "Password":
                            password = element.Attribute("value").Value;
                            break;
                    }
                }
                // An absent key leaves an empty value, e.g. "Password=;"; the 5-second timeout
                // makes an unreachable server fail quickly.
                dBHelper = new DBHelper(string.Format("Data Source={0};Initial Catalog={1};" +
                    "User ID={2};Password={3};Connection Timeout=5",
                    dataSource, initialCatalog, userID, password));
            }
            catch (Exception e)
            {
                // A missing file, element or key/value attribute lands here; the field stays null,
                // so this call returns null and the next call tries again.
                Log4NetHelper.Error("获取数据库类失败", e);
            }
            return dBHelper;
        }

        /// <summary>
        /// 保存数据（添加或者更新）
        /// </summary>
        /// <returns></returns>
        public virtual bool Save()
        {
            var propertyInfos = GetPropertyInfos(this.GetType());
            var modelAttribute = this.GetModelAttribute();
            var modelProperty = this.GetModelProperty();
            //当前对象主键值是否为空，true为空，反之false
            bool primaryKeyValueIsNull = false;
            var sqlPs = new List<SqlParameter>();
            var primaryKeyPs = new SqlParameter();
            PropertyInfo pkPropertyInfo = null;
            foreach (var propertyInfo in propertyInfos)
            {
                // Only properties carrying ModelProperty are written; every other property is
                // ignored by Save.
                if (modelProperty.ContainsKey(propertyInfo.Name))
                {
                    SqlParameter sqlP = new SqlParameter("@" + propertyInfo.Name, MSDBType.GetMSDBType(modelProperty[propertyInfo.Name].ColType));
                    sqlP.Value = propertyInfo.GetValue(this, null);
                    // A null value is replaced by the default of the column's CLR type, e.g. 0 for
                    // "int" or "" for "nvarchar", so no NULL is sent.
                    if (sqlP.Value == null)
                    {
                        Type type = MSDBType.GetTypeBySqlTypeName(modelProperty[propertyInfo.Name].ColType);
                        sqlP.Value = (type.IsValueType ? Activator.CreateInstance(type) : "");
                    }
                    // The key parameter is kept out of sqlPs, so the key column never appears in
                    // the SET or INSERT column list.
                    if (modelAttribute.PrimaryKey.Trim() == propertyInfo.Name.Trim())
                    {
                        Type type = MSDBType.GetTypeBySqlTypeName(modelProperty[propertyInfo.Name].ColType);
                        // Compares text forms: an int key holding 0 gives "0" == "0", and a string
                        // key left null was turned into "" above, which equals
                        // Convert.ToString(null); either way the row counts as new.
                        primaryKeyValueIsNull = sqlP.Value.ToString() == Convert.ToString(type.IsValueType ? Activator.CreateInstance(type) : null);
                        primaryKeyPs = new SqlParameter("@" + propertyInfo.Name, MSDBType.GetMSDBType(modelProperty[propertyInfo.Name].ColType));
                        // Unlike sqlP, this takes the raw property value without the null
                        // substitution.
                        primaryKeyPs.Value = propertyInfo.GetValue(this, null);
                        pkPropertyInfo = propertyInfo;
                    }
                    else
                    {
                        sqlPs.Add(sqlP);
                    }
                }
            }
            // Example: a model whose int key Id is 0 is inserted and receives its new identity;
            // with Id = 7 it becomes UPDATE ... WHERE Id = @Id.
            if (primaryKeyValueIsNull)
            {
                return this.Insert(modelAttribute.TableName, sqlPs, pkPropertyInfo);
            }
            else
            {
                return this.Update(modelAttribute.TableName, sqlPs, primaryKeyPs);
            }
        }

        /// <summary>
        /// 根据对象的主键删除数据
        /// </summary>
        /// <returns></returns>
        public virtual bool Delete()
        {
            var modelAttribute = this.GetModelAttribute();
            var modelProperty = this.GetModelProperty();
            string sqlStr = string.Format("DELETE {0} WHERE ", modelAttribute.TableName);
            // Single throws when no property, or more than one, matches the key name; that
            // exception is caught below and reported as false.
            try
            {
                //主键
                var pkPropertyInfo = this.GetPropertyInfos(this.GetType()).Where
                    (p => p.Name.Trim() == modelAttribute.PrimaryKey).Single();
                if (pkPropertyInfo != null)
                {
                    sqlStr += string.Format("{0} = @{0}", modelAttribute.PrimaryKey);
                    // The key's ColType picks the parameter type; a key property without
                    // ModelProperty makes this lookup throw, which is also caught below.
                    var primaryKeyParameter = new SqlParameter("@" + modelAttribute.PrimaryKey,
                        MSDBType.GetMSDBType(modelProperty[modelAttribute.PrimaryKey].ColType));
                    primaryKeyParameter.Value = pkPropertyInfo.GetValue(this, null);
                    int resultNum = GetDBHelper().ExecuteNonQuery(sqlStr, primaryKeyParameter);
                    // Only when a row was removed is the in-memory key reset to its type's
                    // default, e.g. 0 for int, so a later Save on this object inserts it again.
                    if (resultNum > 0)
                    {
                        Type type = MSDBType.GetTypeBySqlTypeName(modelProperty[modelAttribute.PrimaryKey].ColType);
                        pkPropertyInfo.SetValue(this, type.IsValueType ? Activator.CreateInstance(type) : null);
                        Log4NetHelper.Info(string.Format("删除成功 ---- {0}", sqlStr));
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.Error(string.Format("删除出错 ---- {0}", sqlStr), e);
                return false;
            }
            return false;
        }

        /// <summary>
        /// 根据主键查询数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static T LoadById<T>(int id) where T : BaseModel, new()
        {
            T model = new T();
            var modelAttribute = model.GetModelAttribute();
            // The integer id is written straight into the text; e.g. id 5 on table User with key
            // Id gives "SELECT * FROM User WHERE Id = 5".
            var sqlStr = string.Format("SELECT * FROM {0} WHERE {1} = {2}", modelAttribute.TableName, modelAttribute.PrimaryKey, id);
            DataTable dt = GetDBHelper().GetDataTable(sqlStr);
            PropertyInfo[] propertys = model.GetPropertyInfos(model.GetType());
            Log4NetHelper.Info(string.Format("根据主键查找 ---- {0}", sqlStr));
            // Only the first row is used; with no row the method returns null rather than an empty
            // model.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (PropertyInfo info in propertys)
                {
                    try
                    {
                        // The column is looked up by property name, not by ColName; a missing
                        // column or a value SetValue cannot assign, such as DBNull into a string
                        // property, is logged and leaves that property at its default.
                        info.SetValue(model, dt.Rows[0][info.Name]);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.Error("发生错误:", e);
                        continue;
                    }
                }
            }
            else
                model = null;
            return model;
        }

        /// <summary>
        /// 获取信息列表
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <returns></returns>
        public static IList<T> GetObjects<T>(QueryCondition queryCondition) where T : BaseModel, new()
        {
            T model = new T();
            var modelAttribute = model.GetModelAttribute();
            PropertyInfo[] propertys = model.GetPropertyInfos(model.GetType());
            IList<T> list = new List<T>();
            // An empty OrderCol is replaced by the primary key on the caller's own QueryCondition
            // object.
            if (String.IsNullOrEmpty(queryCondition.OrderCol))
            {
                queryCondition.OrderCol = modelAttribute.PrimaryKey;
            }
            // Where is inserted verbatim and must carry its own WHERE keyword; OrderBy 0 sorts
            // ascending, any other value descending. Example: Where "WHERE Age > 3", empty
            // OrderCol, key Id, OrderBy 1 gives "SELECT * FROM T WHERE Age > 3 ORDER BY Id DESC ".
            var sqlStr = string.Format("SELECT * FROM {0} {1} {2}", modelAttribute.TableName, queryCondition.Where, queryCondition.OrderBy == 0 ? "ORDER BY " + queryCondition.OrderCol : "ORDER BY " + queryCondition.OrderCol + " DESC ");

            DataTable dt = GetDBHelper().GetDataTable(sqlStr);
            // On a failed query DBHelper returns an empty table, so the list comes back empty.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                model = new T();
                foreach (PropertyInfo info in propertys)
                {
                    try
                    {
                        info.SetValue(model, dt.Rows[i][info.Name]);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.Error("发生错误:", e);
                        continue;
                    }
                }
                list.Add(model);
            }
            Log4NetHelper.Info(string.Format("查询多个对象 ---- {0}", sqlStr));
            return list;
        }

        /// <summary>
        /// 数据保存：更新数据
        /// </summary>
        /// <returns></returns>
        private bool Update(string tableName, List<SqlParameter> sqlParameters,
            SqlParameter primaryKey)
        {
            // Builds e.g. "UPDATE T SET Name = @Name,Age = @Age WHERE Id = @Id"; Remove(0, 1)
            // strips the leading "@" to get each column name.
            StringBuilder sqlStr = new StringBuilder(string.Format("UPDATE {0} SET ", tableName));
            var list = new List<string>();
            foreach (var item in sqlParameters)
            {
                list.Add(item.ParameterName.Remove(0, 1) + " = " + item.ParameterName);
            }
            sqlStr.Append(string.Join(",", list.ToArray()));
            sqlStr.Append(" WHERE " + primaryKey.ParameterName.Remove(0, 1) + " = " + primaryKey.ParameterName);
            // The key parameter is added only after the text is built, so it is bound in WHERE and
            // not in SET.
            sqlParameters.Add(primaryKey);
            Log4NetHelper.Info(string.Format("保存(更新) ---- {0}", sqlStr));
            return GetDBHelper().ExecuteNonQuery(sqlStr.ToString(), sqlParameters.ToArray()) > 0;
        }

        /// <summary>
        /// 数据保存：插入数据
        /// </summary>
        /// <returns></returns>
        private bool Insert(string tableName, List<SqlParameter> sqlParameters, PropertyInfo pkPropertyInfo)
        {
            // Example: parameters @Name and @Age give "INSERT T(Name,Age) VALUES(@Name,@Age);
            // SELECT SCOPE_IDENTITY()", which returns the identity value generated by this insert.
            StringBuilder sqlStr = new StringBuilder(string.Format("INSERT {0}(", tableName));
            List<string> ls = new List<string>();
            foreach (var item in sqlParameters)
            {
                ls.Add(item.ParameterName);
            }
            sqlStr.Append(string.Join(",", ls.ToArray()).Replace("@", "") + ") VALUES(");
            sqlStr.Append(string.Join(",", ls.ToArray()));
            sqlStr.Append("); SELECT SCOPE_IDENTITY()");
            // SCOPE_IDENTITY is NULL when the insert produced no identity value; ExecuteScalar
            // maps that, and any error, to null.
            object primaryKeyValue = GetDBHelper().ExecuteScalar(sqlStr.ToString(), sqlParameters.ToArray());
            Log4NetHelper.Info(string.Format("保存(插入) ---- {0}", sqlStr));
            long id;
            if (primaryKeyValue != null && long.TryParse(primaryKeyValue.ToString(), out id))
            {
                // The identity arrives as a decimal such as 12, is parsed to long, then converted
                // to the key's type, unwrapping Nullable first so an int? key gets int 12.
                pkPropertyInfo.SetValue(this, Convert.ChangeType(id, Nullable.GetUnderlyingType(pkPropertyInfo.PropertyType) ?? pkPropertyInfo.PropertyType));
            }
            return primaryKeyValue != null;
        }

        /// <summary>
        /// 获取Model属性集合
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, ModelProperty> GetModelProperty()
        {
            // Maps each property name to the first ModelProperty found on it; properties without
            // one are left out.
            var propertys = new Dictionary<string, ModelProperty>();
            var propertyInfos = this.GetPropertyInfos(this.GetType());
            for (int i = 0; i < propertyInfos.Length; i++)
            {
                var attrs = propertyInfos[i].GetCustomAttributes(typeof(ModelProperty), false);
                if (attrs.Length > 0)
                {
                    var modelProperty = attrs[0] as ModelProperty;
                    if (modelProperty != null)
                    {
                        propertys.Add(propertyInfos[i].Name, modelProperty);
                    }
                }
            }
            return propertys;
        }

        /// <summary>
        /// 获取类型的公共属性及内部元素（包括父类的属性）
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private PropertyInfo[] GetPropertyInfos(Type type)
        {
            // Keyed by name, keeping the first property seen, so a property hidden with new in a
            // subclass appears once.
            var props = new Dictionary<string, PropertyInfo>();
            if (type != null)
            {
                PropertyInfo[] infos = type.GetProperties();
                if (infos != null)
                {
                    for (int i = 0; i < infos.Length; i++)
                    {
                        PropertyInfo property = infos[i];
                        if (!props.ContainsKey(property.Name))
                            props.Add(property.Name, property);
                    }
                }
            }
            return props.Values.ToArray();
        }

        /// <summary>
        /// 获取实体类特性
        /// </summary>
        /// <returns></returns>
        private ModelAttribute GetModelAttribute()
        {
            // Without a ModelAttribute on the class, this empty instance is returned with null
            // TableName and PrimaryKey.
            ModelAttribute entity = new ModelAttribute();
            var type = GetType();
            // inherit is false, so the attribute must sit on the concrete model class itself, not
            // only on a base class.
            object[] attrs = type.GetCustomAttributes(typeof(ModelAttribute), false);
            if (attrs != null && attrs.Length > 0)
            {
                //默认使用的是第一个自定义属性
                entity = attrs[0] as ModelAttribute;
                // An empty TableName falls back to the class name, e.g. class User maps to table
                // User.
                if (entity == null || String.IsNullOrEmpty(entity.TableName))
                {
                    entity.TableName = type.Name;
                }
            }
            return entity;
        }

    }
    /// <summary>
    /// Sql查询条件类
    /// </summary>
    public class QueryCondition
    {
        /// <summary>
        /// OrderCol stays null and OrderBy 0, so GetObjects sorts ascending by the primary key.
        /// </summary>
        public QueryCondition(string where)
        {
            this.Where = where;
        }

        public QueryCondition(string where, string orderCol, int orderBy)
        {
            this.Where = where;
            this.OrderCol = orderCol;
            this.OrderBy = orderBy;
        }

        /// <summary>
        /// 查询条件，含WHERE关键字的完整子句，可为空
        /// </summary>
        public string Where { get; set; }
        /// <summary>
        /// 排序字段，为空时按主键排序
        /// </summary>
        public string OrderCol { get; set; }
        /// <summary>
        /// 排序方式  0：升序  1：降序
        /// </summary>
        public int OrderBy { get; set; }
    }
}
