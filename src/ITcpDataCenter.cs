/*
 * Extends IDataCenter with a configurable listen address and port, listener status, client count
 * and restart.
 */
using System.Threading.Tasks;

namespace CALRAZO
{
    public interface ITcpDataCenter : IDataCenter
    {
        string ListenAddress { get; set; }

        int ListenPort { get; set; }

        bool IsListening { get; }

        int ClientCount { get; }

        bool RestartListen();

        Task<bool> RestartListenAsync();
    }
}
