namespace Telnefen.Package.Service
{
    /// <summary>
    /// Command ids a client sends: 4-byte little-endian id, then the UTF-8 argument.
    /// </summary>
    public enum IClientToServer
    {
        StartPackage = 1,
        GetProgress = 2,
        GetResult = 3,
        Terminal = 4,
        ReqProgress = 5,
        ReqResult = 6,
    }

    /// <summary>
    /// Message ids the server sends: 4-byte id, 4-byte length, then the bytes.
    /// </summary>
    public enum IServerToClient
    {
        ResProgress = 1,
        ResFile = 2,
    }
}

namespace System.Util
{
    public delegate T MyActionFunc<T>(T arg);
}
