// Stand-in for the shard's patch server (the real one is not part of this project).
// Serves FOLDER/Live and FOLDER/TestCenter over HTTP on 127.0.0.1:PORT as the patcher expects:
// <channel>/manifest, computed from the files on each request, and each file as it is.
// Start it with: dotnet run --project stubs/PatchServer -- FOLDER PORT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class PatchServer
{
    private static readonly string[] _Channels = { "Live", "TestCenter" };

    public static void Main(string[] args)
    {
        using (Start(args[0], int.Parse(args[1])))
        {
            Console.WriteLine("Patch server stand-in: serving {0} on http://127.0.0.1:{1}/", Path.GetFullPath(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public static HttpListener Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();

        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Respond(context, folder));
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
            }
        }) { IsBackground = true }.Start();

        return listener;
    }

    private static void Respond(HttpListenerContext context, string folder)
    {
        using (var response = context.Response)
        {
            var parts = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Split('/', 2);

            if (parts.Length < 2 || !_Channels.Contains(parts[0]))
            {
                response.StatusCode = 404;
                return;
            }

            var channel = Path.Combine(folder, parts[0]);
            var file = Path.Combine(channel, parts[1]);

            if (parts[1] == "manifest")
            {
                var body = Encoding.UTF8.GetBytes(Manifest(channel));
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            else if (File.Exists(file))
            {
                using (var stream = File.OpenRead(file))
                {
                    response.ContentLength64 = stream.Length;
                    stream.CopyTo(response.OutputStream);
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }
    }

    private static string Manifest(string channel)
    {
        if (!Directory.Exists(channel))
            return string.Empty;

        var text = new StringBuilder();

        foreach (var file in Directory.GetFiles(channel, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            using (var stream = File.OpenRead(file))
            {
                text.Append(Convert.ToHexStringLower(SHA256.HashData(stream))).Append(' ')
                    .Append(stream.Length).Append(' ')
                    .Append(Path.GetRelativePath(channel, file).Replace('\\', '/')).Append('\n');
            }
        }

        return text.ToString();
    }
}
