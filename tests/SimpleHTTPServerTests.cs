/*
 * Tests the file server against a throwaway folder on a free port. Servers are never stopped:
 * their listener threads run until the test process ends. FreePort asks the OS for a free loopback
 * port by binding port 0 and releasing it, and the WebSocket tests use it too.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using HTTP_Server;
using Xunit;

namespace Tests
{
    public class SimpleHTTPServerTests
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task ServesTheFolderWithContentTypesAnd404()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            string folder = Directory.CreateDirectory(Path.Combine(root, "QRSSB")).FullName;
            File.WriteAllText(Path.Combine(folder, "QRSSB.html"), "<script src=\"app.js\"></script>");
            Directory.CreateDirectory(Path.Combine(folder, "js"));
            File.WriteAllText(Path.Combine(folder, "js", "app.js"), "var x = 1;");
            // secret.txt sits in the parent of the served folder, so the encoded ".." request
            // below checks that a path leaving the root gets 404 instead of the file.
            File.WriteAllText(Path.Combine(root, "secret.txt"), "outside");
            int port = FreePort();

            // The constructor is already listening when it returns, so requests can follow without
            // waiting.
            new SimpleHTTPServer(folder, port);

            using var client = new HttpClient { BaseAddress = new Uri("http://localhost:" + port) };
            var page = await client.GetAsync("/QRSSB.html");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Equal("<script src=\"app.js\"></script>", await page.Content.ReadAsStringAsync());
            var script = await client.GetAsync("/js/app.js");
            Assert.Equal("application/javascript", script.Content.Headers.ContentType.MediaType);
            Assert.Equal("var x = 1;", await script.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/missing.html")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/..%2Fsecret.txt")).StatusCode);
        }

        [Fact]
        public void PortInUseThrowsHttpListenerException()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            int port = FreePort();
            new SimpleHTTPServer(folder, port);

            // The first server still holds the port, and the constructor starts listening at once,
            // so the second one throws.
            Assert.Throws<HttpListenerException>(() => new SimpleHTTPServer(folder, port));
        }
    }
}
