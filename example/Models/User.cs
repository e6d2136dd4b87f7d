/*
 * Maps the Users table, keyed by its Id column, onto a BaseModel; each property's ModelProperty
 * attribute gives its SQL column type, matching the table that application start creates.
 */
using System;
using EasyFramework.Attr;
using EasyFramework.Models;

namespace Example.Models
{
    /// <summary>
    /// 用户
    /// </summary>
    [Model("Users", "Id")]
    public class User : BaseModel
    {
        [ModelProperty(ColType = "int")]
        public int Id { get; set; }

        [ModelProperty(ColType = "nvarchar")]
        public string Name { get; set; }

        [ModelProperty(ColType = "int")]
        public int Age { get; set; }

        [ModelProperty(ColType = "datetime")]
        public DateTime Birthday { get; set; }

        [ModelProperty(ColType = "decimal")]
        public decimal Salary { get; set; }
    }
}
