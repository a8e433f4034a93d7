/*
 * SignalR hub that relays each client's message to all connected clients.
 */
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;

namespace api
{
    public class MessageHub : Hub
    {
        public Task Send(string message)
        {
            return Clients.All.SendAsync("Send", message);
        }
    }
}
