/*
 * Answers discovery probes over UDP on a background thread. Start binds a broadcast-enabled socket
 * on DiscoveryPort and passes it to RunListener. RunListener replies to each datagram whose
 * trimmed UTF-8 text starts with the PY() prefix. Stop clears the running flag and closes the
 * socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StringTables;

namespace App
{
    /// <summary>
    /// UDP 探測監聽器 - 供其他工具在區域網路內自動發現本伺服器。
    /// 監聽 UDP port 5051，收到符合前綴的探測封包即回傳本機識別封包。
    /// </summary>
    public static class DiscoveryResponder
    {
        public const int DiscoveryPort = 5051;

        private static UdpClient client;
        private static Thread listenerThread;
        private static volatile bool running;

        /// <summary>啟動探測監聽（背景 thread，不阻塞）。</summary>
        public static void Start(int port)
        {
            // A second Start while running does nothing. running is set only after the bind
            // succeeds, so after a failed bind Start can be called again.
            if (running) return;
            try
            {
                client = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort)) { EnableBroadcast = true };
                running = true;
                // Each thread keeps its own socket, so one still unwinding from Stop ends on its
                // closed socket instead of sharing the one a new Start opened.
                UdpClient socket = client;
                // The socket always binds DiscoveryPort; the port argument only goes into the
                // reply.
                listenerThread = new Thread(() => RunListener(socket, port)) { IsBackground = true, Name = StringTable.Pv() };
                listenerThread.Start();
                Logger.LogInfo(StringTable.PW() + DiscoveryPort + StringTable.oz());
            }
            catch (Exception ex)
            {
                running = false;
                Logger.LogMessage(StringTable.Pw() + DiscoveryPort + StringTable.mq() + ex.Message + StringTable.PX());
            }
        }

        /// <summary>停止探測監聽。</summary>
        public static void Stop()
        {
            running = false;
            // Closing makes a blocked Receive throw, and the listener then sees running false or a
            // disposed socket and exits.
            try { client?.Close(); } catch { }
            client = null;
        }

        private static void RunListener(UdpClient socket, int port)
        {
            string machineName = Environment.MachineName;
            string version = typeof(DiscoveryResponder).Assembly.GetName().Version.ToString();
            // Built once per listener: the prefix and port, then machine name and assembly
            // version, separated by cD().
            byte[] reply = Encoding.UTF8.GetBytes(StringTable.Px() + port + StringTable.cD() + machineName + StringTable.cD() + version);

            while (running)
            {
                try
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = socket.Receive(ref sender);
                    string probe = Encoding.UTF8.GetString(data).Trim();
                    if (probe.StartsWith(StringTable.PY(), StringComparison.Ordinal))
                        socket.Send(reply, reply.Length, sender);
                }
                catch (SocketException)
                {
                    // A socket error while still running is treated as transient and retried after
                    // 200 ms.
                    if (!running) break;
                    Thread.Sleep(200);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Other errors are logged and retried after 500 ms, so the loop keeps running.
                    Logger.LogMessage(StringTable.Py() + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }
    }
}
