/*
 * Drives the COM bridge started by WEBSocket.start through a real WebSocket client. The fixture
 * builds a socat pty pair, starts a sleep process whose pid the bridge gets, and starts the bridge
 * once for the class. Its helpers read DTR/RTS states from the log, check this process's open
 * descriptors and connect with the COM subprotocol and an Origin. The tests expect a foreign
 * origin to be closed, the port list to come first, line commands to open, switch and close the
 * pty, and the launcher to be ended 30 s after the last page leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using COM;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One COM bridge for the class (its state is static): a socat pty as the serial port, whose modem
    /// lines the stubs/serial stand-in (LD_PRELOAD) logs to MODEMLINES_LOG, and a sleep process in the
    /// launcher's place, whose pid the bridge gets.
    /// </summary>
    public class BridgeFixture : IDisposable
    {
        public readonly string Port = SimpleHTTPServerTests.FreePort().ToString();
        public readonly string Pty;
        /// <summary>
        /// Its pid goes to the bridge, and the idle test waits for this process to exit.
        /// </summary>
        public readonly Process Launcher = Process.Start("sleep", "600");
        private readonly string device;
        private readonly string log = Environment.GetEnvironmentVariable("MODEMLINES_LOG");
        private readonly long logStart;
        private readonly Process socat;

        public BridgeFixture()
        {
            Assert.True(log != null, "run the tests with stubs/serial loaded, as the README says");
            // The log may hold lines from earlier runs; reading starts at its current length so
            // LineState sees only this run's changes.
            logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            string folder = Directory.CreateTempSubdirectory().FullName;
            Pty = Path.Combine(folder, "A");
            // socat links A and B to two connected ptys; A is the port the bridge is told to open.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Pty + " pty,raw,echo=0,link=" + Path.Combine(folder, "B"));
            WaitFor(() => File.Exists(Pty));
            // The log and the /proc fd links name the resolved /dev/pts device, not the link, so
            // comparisons use this path.
            device = new FileInfo(Pty).ResolveLinkTarget(true).FullName;
            WEBSocket.start(Launcher.Id, Port);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails the test through Assert once the limit passes.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The pty's last DTR/RTS state in the stand-in's log, null before any change</summary>
        public string LineState()
        {
            if (!File.Exists(log)) return null;
            // ReadWrite sharing lets the log be read while its writer still has it open.
            using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(logStart, SeekOrigin.Begin);
            // Lines look like "<device> <state>", so "/dev/pts/3 DTR=1 RTS=0" gives "DTR=1 RTS=0".
            string last = new StreamReader(stream).ReadToEnd().Split('\n').LastOrDefault(l => l.StartsWith(device + " "));
            return last?.Substring(device.Length + 1);
        }

        public bool PortIsOpen()
        {
            // The bridge runs inside the test process, so a descriptor of this process pointing at
            // the device means the port is open.
            return new DirectoryInfo("/proc/self/fd").GetFiles().Any(fd => fd.LinkTarget == device);
        }

        /// <param name="origin"> the page's site; by default the launcher's web server on port - 1</param>
        public async Task<ClientWebSocket> Connect(string origin = null)
        {
            var page = new ClientWebSocket();
            page.Options.AddSubProtocol("COM");
            page.Options.SetRequestHeader("Origin", origin ?? "http://localhost:" + (int.Parse(Port) - 1));
            await page.ConnectAsync(new Uri("ws://127.0.0.1:" + Port), CancellationToken.None);
            return page;
        }

        public void Dispose()
        {
            socat.Kill();
            // The launcher may already have exited when the idle test has run.
            if (!Launcher.HasExited) Launcher.Kill();
        }
    }

    public class WEBSocketTests : IClassFixture<BridgeFixture>
    {
        private readonly BridgeFixture bridge;

        public WEBSocketTests(BridgeFixture bridge)
        {
            this.bridge = bridge;
        }

        private static Task Send(ClientWebSocket page, string message)
        {
            return page.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        [Fact]
        public async Task PageGetsPortListAndSwitchesDtrAndRts()
        {
            var buffer = new byte[4096];
            using var other = await bridge.Connect("http://other.example");//a page of another site is refused
            // The handshake succeeds and the bridge then closes, so the first receive is a Close
            // message.
            Assert.Equal(WebSocketMessageType.Close, (await other.ReceiveAsync(buffer, CancellationToken.None)).MessageType);

            using var page = await bridge.Connect();
            Assert.Equal("COM", page.SubProtocol);
            var received = await page.ReceiveAsync(buffer, CancellationToken.None);
            // The first message is the comma-joined serial port names.
            Assert.Equal(string.Join(",", SerialPort.GetPortNames()), Encoding.UTF8.GetString(buffer, 0, received.Count));

            // Commands take the form "port,line,on|off"; with two fields nothing is opened and no
            // line changes.
            await Send(page, bridge.Pty + ",dtr");//too few fields: ignored
            await Task.Delay(500);
            Assert.False(bridge.PortIsOpen());
            Assert.Null(bridge.LineState());

            // Renaming the link makes the path vanish, so the next open fails without ending the
            // connection.
            File.Move(bridge.Pty, bridge.Pty + "-unplugged");//port missing: opening fails
            await Send(page, bridge.Pty + ",dtr,on");
            await Task.Delay(500);
            File.Move(bridge.Pty + "-unplugged", bridge.Pty);//plugged in again: the next command opens it
            await Send(page, bridge.Pty + ",dtr,on");
            BridgeFixture.WaitFor(() => bridge.LineState() == "DTR=1 RTS=0");
            Assert.True(bridge.PortIsOpen());

            using (var second = await bridge.Connect())//a second tab comes and goes: the first keeps its port
            {
                await second.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            await Task.Delay(500);
            Assert.Equal("DTR=1 RTS=0", bridge.LineState());
            Assert.True(bridge.PortIsOpen());
            await Send(page, bridge.Pty + ",rts,on");
            // Switching RTS on is expected to turn DTR off.
            BridgeFixture.WaitFor(() => bridge.LineState() == "DTR=0 RTS=1");
            await Send(page, bridge.Pty + ",dtr,off");
            BridgeFixture.WaitFor(() => bridge.LineState() == "DTR=0 RTS=0");
            // With both lines off, the port is expected to close.
            BridgeFixture.WaitFor(() => !bridge.PortIsOpen());

            await page.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        [Fact]
        public async Task LauncherEnds30SecondsAfterPageLeavesUnlessItReconnects()
        {
            // xUnit runs the tests of a class one after another on the shared fixture, so the
            // first test's page may still be closing.
            await Task.Delay(1000);//let the other test's page finish closing
            // task.tsk in the working directory is expected to survive while a page is connected
            // and to be gone once the launcher has ended.
            File.WriteAllText("task.tsk", "");
            var page = await bridge.Connect();
            await page.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await Task.Delay(2000);
            // The page returns within 30 s, so after the next 31 s the launcher must still be
            // running.
            page = await bridge.Connect();//reconnect stops the idle timer
            await Task.Delay(31000);
            Assert.False(bridge.Launcher.HasExited);
            Assert.True(File.Exists("task.tsk"));

            await page.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            var watch = Stopwatch.StartNew();
            BridgeFixture.WaitFor(() => bridge.Launcher.HasExited, 40);
            // The window allows for the 30 s timer plus polling and process exit.
            Assert.InRange(watch.Elapsed.TotalSeconds, 29, 40);
            Assert.False(File.Exists("task.tsk"));
        }
    }
}
