using System;

namespace EasyFramework.Core.Attr
{
    /// <summary>
    /// 请求方式特性
    /// </summary>
    class ControllerAttribute : Attribute
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }//如果验证失败，需要显示的错误消息
    }
}
