/*
 * Translates SQL Server column type names, as written in ModelProperty.ColType, into the SqlDbType
 * used for command parameters and into the CLR type used when a default value is needed. Both
 * lookups match the exact, case-sensitive string, so "INT" or "Int" falls through to the default
 * branch.
 */
using System;
using System.Data;

namespace EasyFramework.Core.Enum
{
    /// <summary>
    /// SqlDbType实例
    /// </summary>
    public class MSDBType
    {
        /// <summary>
        /// 根据SQL类型获取参数类型
        /// </summary>
        /// <param name="type">SQL类型</param>
        /// <returns>SqlDbType</returns>
        public static SqlDbType GetMSDBType(string type)
        {
            switch (type)
            {
                case "float": return SqlDbType.Float;
                case "real": return SqlDbType.Real;

                // Several names share one parameter type; for example "money" is sent as
                // SqlDbType.Decimal.
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return SqlDbType.Decimal;

                case "bigint": return SqlDbType.BigInt;
                case "int":
                case "smallint":
                    return SqlDbType.Int;

                case "tinyint": return SqlDbType.TinyInt;
                case "bit": return SqlDbType.Bit;

                case "smalldatetime":
                case "datetime":
                    return SqlDbType.DateTime;

                case "char": return SqlDbType.Char;
                case "text":
                case "varchar":
                    return SqlDbType.VarChar;

                case "nchar":
                case "ntext":
                case "nvarchar":
                    return SqlDbType.NVarChar;

                case "timestamp":
                case "binary":
                case "varbinary":
                case "image":
                    return SqlDbType.Binary;

                case "uniqueidentifier": return SqlDbType.UniqueIdentifier;
                case "Variant": return SqlDbType.Variant;

                // Any unlisted name, including null or an empty string, is sent as VarChar.
                default:
                    return SqlDbType.VarChar;
            }
        }
        /// <summary>
        /// 根据SQL数据类型获取对应的C#数据类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Type GetTypeBySqlTypeName(string type)
        {
            // The two maps do not agree for every name: "money" gives SqlDbType.Decimal above but
            // typeof(double) here, and "tinyint" gives SqlDbType.TinyInt above but typeof(int)
            // here.
            switch (type)
            {
                case "real":
                case "numeric":
                case "money":
                case "smallmoney":
                    return typeof(double);

                case "bigint": return typeof(long);
                case "int":
                case "smallint":
                case "tinyint":
                    return typeof(int);

                case "bit":
                    return typeof(bool);

                case "smalldatetime":
                case "datetime":
                    return typeof(DateTime);

                // Character, binary, GUID and variant names all map to string, so they count as
                // reference types and get no value-type default.
                case "char":
                case "text":
                case "varchar":

                case "nchar":
                case "ntext":
                case "nvarchar":
                case "timestamp":
                case "binary":
                case "varbinary":
                case "image":
                case "uniqueidentifier":
                case "Variant":
                    return typeof(string);

                case "decimal":
                    return typeof(decimal);
                case "float":
                    return typeof(double);
                // Unknown names are treated as string, matching the VarChar fallback of
                // GetMSDBType.
                default:
                    return typeof(string);
            }
        }
    }
}
