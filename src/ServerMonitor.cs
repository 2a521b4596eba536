/*
 * Reports whether the game server accepts a TCP connection at Config.ServerIp and ServerPort,
 * giving up after 10 seconds.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ElveRo
{
    public class ServerMonitor
    {
        public async Task<bool> IsServerOnline()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(Config.ServerIp, Config.ServerPort);
                    var delay = Task.Delay(10000);
                    var completed = await Task.WhenAny(connectTask, delay);
                    // A timeout yields false, and so does a failed connect, because WhenAny
                    // completes without throwing and Connected stays false.
                    return completed == connectTask && client.Connected;
                }
            }
            catch { return false; }
        }
    }
}
