/*
 * Program uses one singleton: per /ws socket, then once at startup.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace API.Interfaces
{
    public interface IWebSocketService
    {
        Task AddClient(WebSocket socket);
        Task RegisterEvents();
        Task InformClients(IMessagePayload messagePayload);
    }
}
