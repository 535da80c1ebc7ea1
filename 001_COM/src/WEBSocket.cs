using System;
using System.Linq;

using System.IO.Ports;
using Fleck;

namespace COM
{
    public static class WEBSocket
    {
        /// <summary>
        /// The single page allowed to drive the port; other sockets stay open but are ignored until
        /// it closes.
        /// </summary>
        private static IWebSocketConnection connection = null;
        private static SerialPort serialPort = null;
        private static int pid = 0;
        /// <summary>
        /// Name of the port last opened; each message is compared with it to decide whether to
        /// reopen.
        /// </summary>
        private static string strPort = "COM0";
        static System.Timers.Timer tmr = null;
        static string wsPort;
        static string[] origins;//sites whose pages may use the bridge

        public static void start(int id, string port)
        {
            pid = id;
            wsPort = port;
            origins = new[] { "http://localhost:" + (int.Parse(port) - 1), "null" };//the launcher's web server on port - 1, file:// pages
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.RestartAfterListenError = true;
            server.SupportedSubProtocols = new[] { "COM" };

            server.Start(socket =>
            {
                socket.OnOpen = () => onOpen(socket);

                socket.OnMessage = message => onMessage(socket, message);

                socket.OnClose = () => onClose(socket);
            });
        }


        private static void onOpen(IWebSocketConnection sock)
        {
            if (!origins.Contains(sock.ConnectionInfo.Origin))//page of another site
            {
                sock.Close();
                return;
            }
            // A reconnect within 30 seconds cancels the pending shutdown.
            if (tmr != null)
            {
                tmr.Stop();
                tmr.Enabled = false;
                tmr = null;
            }
            if (connection == null)
            {
                connection = sock;
                // Sends the port list, e.g. "COM1,COM3", so the page can choose one.
                connection.Send(string.Join(",", SerialPort.GetPortNames()));
            }
        }

        private static void onMessage(IWebSocketConnection sock, string message)
        {
            char[] delimiterChars = { ',' };

            string[] words = message.Split(delimiterChars);

            // A message needs at least three comma fields, e.g. "COM3,dtr,on"; extra fields are
            // ignored.
            if (sock != connection || words.Length < 3 || string.IsNullOrEmpty(words[0]))
            {
                return;
            }

            // Reopens when nothing is open or the page names a different port, closing the old one
            // first.
            if (serialPort == null || !serialPort.IsOpen || words[0] != strPort)
            {
                strPort = words[0];
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                    serialPort = new SerialPort(words[0]);
                }
                else
                {
                    serialPort = new SerialPort(words[0]);
                }
                serialPort.Open();
            }

            // Any line name other than "dtr" raises RTS, so exactly one line is high after an
            // "on".
            if (words[2] == "on")
            {
                if (words[1] == "dtr")
                {
                    serialPort.DtrEnable = true;
                    serialPort.RtsEnable = false;
                }
                else
                {
                    serialPort.DtrEnable = false;
                    serialPort.RtsEnable = true;
                }
            }
            else
            {
                // Any state other than "on" drops both lines and releases the port, so the next
                // message reopens it.
                if (serialPort.IsOpen)
                {
                    serialPort.DtrEnable = false;
                    serialPort.RtsEnable = false;
                    serialPort.Close();
                    serialPort = null;
                }
            }
        }

        private static void timerHandler(object sender, EventArgs e)
        {
            // Stopping first makes the shutdown run once.
            tmr.Stop();

            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
            System.IO.File.Delete("task.tsk");
            process.Kill();
        }

        private static void onClose(IWebSocketConnection sock)
        {
            if (sock != connection)//not the page that uses the bridge
            {
                return;
            }
            // Errors while releasing the port are swallowed, so the connection is still cleared
            // and the timer still starts.
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.DtrEnable = false;
                    serialPort.RtsEnable = false;
                    serialPort.Close();
                    serialPort = null;
                }
            }
            catch (Exception)
            {
                serialPort = null;
            }
            connection = null;

            tmr = new System.Timers.Timer();
            //30 Sec

            tmr.Interval = 30000;
            tmr.Elapsed += new System.Timers.ElapsedEventHandler(timerHandler);
            tmr.Enabled = true;

            tmr.Start();
        }
    }
}
