using System;

namespace EasyFramework.Attr
{
    /// <summary>
    /// Model特性父类
    /// </summary>
    public class BaseAttribute : Attribute
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }//如果验证失败，需要显示的错误消息
    }

    /// <summary>
    /// Model类特性
    /// </summary>
    public class ModelAttribute : BaseAttribute
    {
        /// <summary>
        /// Without arguments TableName and PrimaryKey stay null. BaseModel then uses the class name
        /// as TableName, but Save and Delete read PrimaryKey, so a model that is saved or deleted
        /// must set it.
        /// </summary>
        public ModelAttribute()
        {

        }
        /// <summary>
        /// 表名可根据字段名生成
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="primaryKey"></param>
        public ModelAttribute(string tableName, string primaryKey)
        {
            this.TableName = tableName;
            this.PrimaryKey = primaryKey;
        }
        /// <summary>
        /// Model对象映射的表名，默认为类名
        /// </summary>
        public string TableName { get; set; }        //表名
        /// <summary>
        /// Model对象映射的表的主键，如果该表没有主键，该属性值可为null
        /// </summary>
        public string PrimaryKey { get; set; }        //主键
    }

    /// <summary>
    /// Model属性特性
    /// </summary>
    public class ModelProperty : BaseAttribute
    {
        public ModelProperty()
        {

        }
        /// <summary>
        /// colType is matched exactly against the SQL type names in MSDBType; an unknown or null
        /// name is sent as VarChar and treated as string.
        /// </summary>
        public ModelProperty(string colName, string colType)
        {
            this.ColName = colName;
            this.ColType = colType;
        }
        /// <summary>
        /// 此属性对应的数据库中字段的名字，默认为属性名
        /// </summary>
        public string ColName { get; set; }         //属性映射的列名

        /// <summary>
        /// 属性对应的数据库中字段的类型
        /// </summary>
        public string ColType { get; set; }         //属性映射的列数据类型
        /// <summary>
        /// 属性对应的数据库中字段的说明
        /// </summary>
        public string Explain { get; set; }         //属性映射的列描述
        /// <summary>
        /// 此属性是否可以为空
        /// </summary>
        public bool IsNull { get; set; }           //属性映射的列是否可以为空

        /// <summary>
        /// 此属性在数据库中默认值，默认为null
        /// </summary>
        public string Default { get; set; }           //属性是默认值

        /// <summary>
        /// 此属性的取值最小长度
        /// </summary>
        public int MinLength { get; set; }          //属性取值范围-最小值

        /// <summary>
        /// 此属性的取值最大长度
        /// </summary>
        public int MaxLength { get; set; }          //属性取值范围-最大值
    }
}
