/*
 * Runs SQL Server commands against one connection string, opening a fresh connection for each call
 * and closing it before returning. Every public method logs any exception together with the SQL
 * text through Log4NetHelper and returns a neutral result instead of throwing: 0 rows, default(T),
 * null, or an empty DataTable or DataSet. Callers therefore cannot tell a failed command from one
 * that returned or affected nothing.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using EasyFramework.Common;

namespace EasyFramework.DBAccess
{
    /// <summary>
    /// 数据库基类
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Stays empty when the parameterless constructor is used; opening a connection with an
        /// empty string throws, so every call then returns its neutral result.
        /// </summary>
        private string connectStr = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public DBHelper()
        {
        }

        /// <summary>
        /// 数据库连接
        /// </summary>
        /// <param name="connectStr"></param>
        public DBHelper(string connectStr)
        {
            this.connectStr = connectStr;
        }

        /// <summary>
        /// 插入、更新、删除等没有返回的sql语句
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sqlStr, params SqlParameter[] parameters)
        {
            // Declared outside the try so the finally block can pass it to CloseConnection even
            // when construction or Open fails.
            SqlConnection connection = null;
            try
            {
                using (connection = new SqlConnection(connectStr))
                {
                    connection.Open();
                    SqlCommand sqlCommand = new SqlCommand(sqlStr, connection);
                    sqlCommand.Parameters.AddRange(parameters);
                    // Returns the row count reported by SQL Server; statements that report no
                    // count give -1.
                    return sqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.Error("执行Sql语句出错 ---- " + sqlStr, ex);
                // A failure and a statement that touched no rows both yield 0.
                return 0;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// Reads the first column of the first row and converts it to T; no row or a database NULL
        /// leaves default(T), so for int both give 0.
        /// </summary>
        public T ExecuteScalar<T>(string sqlStr, params SqlParameter[] parameters)
        {
            SqlConnection connection = null;
            T result = default(T);
            try
            {
                using (connection = new SqlConnection(connectStr))
                {
                    connection.Open();
                    SqlCommand sqlCommand = new SqlCommand(sqlStr, connection);
                    sqlCommand.Parameters.AddRange(parameters);
                    object obj = sqlCommand.ExecuteScalar();
                    if (obj != null && !Convert.IsDBNull(obj))
                    {
                        // Convert.ChangeType converts between numeric types, e.g. a decimal 42
                        // from SCOPE_IDENTITY becomes int 42; a value that cannot convert throws,
                        // is caught below, and default(T) is returned.
                        result = (T)Convert.ChangeType(obj, typeof(T));
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.Error("执行Sql语句出错 ---- " + sqlStr, ex);
                return result;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// 执行Select语句，返回一个值
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public object ExecuteScalar(string sqlStr, params SqlParameter[] parameters)
        {
            SqlConnection connection = null;
            try
            {
                using (connection = new SqlConnection(connectStr))
                {
                    connection.Open();
                    SqlCommand sqlCommand = new SqlCommand(sqlStr, connection);
                    sqlCommand.Parameters.AddRange(parameters);
                    object obj = sqlCommand.ExecuteScalar();
                    // A database NULL becomes null here, so callers see the same null for NULL,
                    // for an empty result and for an error.
                    if (Convert.IsDBNull(obj))
                    {
                        return null;
                    }
                    return obj;
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.Error("执行Sql语句出错 ---- " + sqlStr, ex);
                return null;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataTable GetDataTable(string sqlStr, params SqlParameter[] parameters)
        {
            // Created before the try so the catch branch can return it empty instead of null.
            DataTable dataTable = new DataTable();
            SqlConnection connection = null;
            try
            {
                using (connection = new SqlConnection(connectStr))
                {
                    connection.Open();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlStr, connection);
                    sqlDataAdapter.SelectCommand.Parameters.AddRange(parameters);
                    // Column names come from the result set, which is what BaseModel relies on
                    // when it copies values by property name.
                    sqlDataAdapter.Fill(dataTable);
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.Error("执行Sql语句出错 ---- " + sqlStr, ex);
                return dataTable;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// 返回一个DataSet
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataSet GetDataSet(string sqlStr, params SqlParameter[] parameters)
        {
            DataSet dataSet = new DataSet();
            SqlConnection connection = null;
            try
            {
                using (connection = new SqlConnection(connectStr))
                {
                    connection.Open();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlStr, connection);
                    sqlDataAdapter.SelectCommand.Parameters.AddRange(parameters);
                    // Each result set of a batch becomes its own table in the DataSet, in order.
                    sqlDataAdapter.Fill(dataSet);
                    return dataSet;
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.Error("执行Sql语句出错 ---- " + sqlStr, ex);
                return dataSet;
            }
            finally
            {
                CloseConnection(connection);
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="connection"></param>
        private void CloseConnection(SqlConnection connection)
        {
            // Closes only an open connection, so a null connection or one already closed by the
            // using block is left alone.
            if (connection != null && connection.State == ConnectionState.Open)
            {
                connection.Close();
            }
        }

    }
}
