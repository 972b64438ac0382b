using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>The loopback servers the tests start: a free port, and python3's static file server.</summary>
internal static class TestServers
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>python3 -m http.server over the folder, once it answers; the caller kills it.</summary>
    public static Process StartStatic(string folder, out string url)
    {
        var port = FreePort();
        Directory.CreateDirectory(folder);
        var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port}")
        {
            WorkingDirectory = folder,
            RedirectStandardError = true
        })!;
        server.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                url = $"http://127.0.0.1:{port}";
                return server;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        server.Kill();
        throw new TimeoutException("python3 -m http.server did not start");
    }
}
