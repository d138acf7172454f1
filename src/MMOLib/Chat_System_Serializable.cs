using System;
using VirtualWorld;

namespace Common.ClassLib
{
    /// <summary>
    /// A struct, so assignment and passing copy every field; edits to a copy never reach the
    /// original.
    /// </summary>
    [Serializable]
    //struct不能继承
    public struct ServerObject
    {
        public string _szName; // 服务器名
        public string _szAddress; // 服务器地址  
        public UInt16 _nPort;// 服务器端口  
        public int _maxLink; //允许最大同时链接数
        public int _nPressure;// 服务器当前链接数
        public int _iType; // 服务器类型
        public string _netType; // 配置文件中写入的网络类型
    };
}
