using System;
using System.Linq;

using System.IO.Ports;
using Fleck;

namespace COM
{
    public static class WEBSocket
    {
        private static IWebSocketConnection connection = null;
        private static SerialPort serialPort = null;
        private static int pid = 0;
        private static string strPort = "COM0";
        static System.Timers.Timer tmr = null;
        static string wsPort;

        public static void start(int id, string port)
        {
            pid = id;
            wsPort = port;
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.RestartAfterListenError = true;
            server.SupportedSubProtocols = new[] { "COM" };

            server.Start(socket =>
            {
                socket.OnOpen = () => onOpen(socket);

                socket.OnMessage = message => onMessage(message);

                socket.OnClose = () => onClose();
            });
        }


        private static void onOpen(IWebSocketConnection sock)
        {
            if (tmr != null)
            {
                tmr.Stop();
                tmr.Enabled = false;
                tmr = null;
            }
            if (connection == null)
            {
                connection = sock;
                var ports = SerialPort.GetPortNames();
                string str = string.Join(",", ports);
                connection.Send(str);
            }
        }

        private static void onMessage(string message)
        {
            char[] delimiterChars = { ',' };

            string[] words = message.Split(delimiterChars);

            if (words.Length < 3 || string.IsNullOrEmpty(words[0]))
            {
                return;
            }

            if (serialPort == null || words[0] != strPort)
            {
                strPort = words[0];
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                    serialPort = null;
                    serialPort = new SerialPort(words[0]);
                }
                else
                {
                    serialPort = new SerialPort(words[0]);
                }
                    serialPort.Open();
            }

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
            tmr.Stop();

            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
            System.IO.File.Delete("task.tsk");
            process.Kill();
        }

        private static void onClose()
        {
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
