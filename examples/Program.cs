// What the launcher's Start button does, without the window:
// dotnet run --project examples -- <folder with QRSSB.html> <port>
// starts the COM bridge on ws://127.0.0.1:<port> and serves the folder on http://localhost:<port - 1>/.
// It ends itself 30 s after the page disconnects.
using System;
using System.Diagnostics;
using System.Threading;
using COM;
using HTTP_Server;

string folder = args[0];
string port = args[1];

WEBSocket.start(Process.GetCurrentProcess().Id, port);
new SimpleHTTPServer(folder, int.Parse(port) - 1);
Console.WriteLine("http://localhost:" + (int.Parse(port) - 1) + "/QRSSB.html");
Thread.Sleep(Timeout.Infinite);
