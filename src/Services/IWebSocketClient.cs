/*
 * The agent's one WebSocket connection to the portal, as Worker and the monitoring service use it.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Connects, reads whole text messages, sends text, and keeps the last close reason after a drop.
    /// </summary>
    public interface IWebSocketClient
    {
        bool IsConnected { get; }
        /// <summary>Close status of the last close the server sent; kept after ForceDisconnect.</summary>
        WebSocketCloseStatus? LastCloseStatus { get; }
        string? LastCloseDescription { get; }
        Task ConnectAsync();
        /// <summary>One whole text message, or null when the server closed the connection.</summary>
        Task<string?> ReceiveMessageAsync();
        Task SendMessageAsync(string message);
        /// <summary>Drops the socket at once.</summary>
        void ForceDisconnect();
        /// <summary>Closes the connection cleanly.</summary>
        Task DisconnectAsync();
    }
}
