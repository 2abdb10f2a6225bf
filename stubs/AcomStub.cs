// Provider ("Acom") stand-in, for the tests and the example: these machines cannot reach the card
// and payment provider. An HTTP server on 127.0.0.1 that answers the three calls of AcomConnector
// from a folder: bankaccounts.json holds the bank accounts, and <type>/<fileId>_<bankId>.txt each
// file of a type. A file once downloaded is no longer listed until a restart; the folder is never
// changed.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class AcomStub : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly HashSet<string> downloaded = new();
    private readonly string folder;

    public int Port { get; }

    public AcomStub(int port, string folder)
    {
        this.folder = folder;
        if (port == 0)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
                Answer(await listener.GetContextAsync());
        });
    }

    public void Dispose() => listener.Stop();

    private void Answer(HttpListenerContext context)
    {
        var call = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        string body = null;
        if (call is ["bankaccounts"] && File.Exists(Path.Combine(folder, "bankaccounts.json")))
            body = File.ReadAllText(Path.Combine(folder, "bankaccounts.json"));
        else if (call is ["files", var type, ..] && call.Length <= 3)
        {
            var directory = Path.Combine(folder, type);
            var files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*_*.txt") : [];
            lock (downloaded)
            {
                if (call.Length == 2)
                    body = "[" + string.Join(",", files.Where(file => !downloaded.Contains(file))
                        .Select(file => Path.GetFileNameWithoutExtension(file).Split('_'))
                        .Select(ids => $"{{\"fileId\":{ids[0]},\"bankId\":{ids[1]}}}")) + "]";
                else if (files.FirstOrDefault(file => Path.GetFileName(file).StartsWith(call[2] + "_")) is { } file)
                {
                    downloaded.Add(file);
                    body = File.ReadAllText(file);
                }
            }
        }
        context.Response.StatusCode = body == null ? 404 : 200;
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body ?? "Not found"));
        context.Response.Close();
    }
}
