using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.Linq;
using SharpCompress.Compressors.LZMA;

namespace CurioPatcher.Tests;

// The patch server on 127.0.0.1, serving a temp folder laid out as the real one: live/Manifest.xml, patch/<version>/<path>.gz or .dat.
public sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public Uri BaseUri { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    public PatchServer()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // Unescaping and trimming the slash turn "/live/Manifest.xml" into
            // "live/Manifest.xml", the form the tests compare and a path relative to Root.
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            Requests.Enqueue(path);
            var file = Path.Combine(Root, path);
            if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it, whether it holds the file body or is an empty 404.
            context.Response.Close();
        }
    }

    // Lays out a version: the manifest (compression left out for the lzma default) and each file packed as the engine expects.
    public void Publish(string version, string? compression, Dictionary<string, byte[]> files)
    {
        var root = new XElement("Manifest", new XAttribute("version", version), new XAttribute("fileCount", files.Count));
        if (compression is not null)
            root.Add(new XAttribute("compression", compression));

        foreach (var (path, bytes) in files)
        {
            // For "Curio_Data/Managed/Game.dll" this nests Directory Curio_Data, then Directory
            // Managed, then File Game.dll; an existing Directory is reused, so level0 and Managed
            // share one Curio_Data.
            var parts = path.Split('/');
            var node = root;
            foreach (var directory in parts[..^1])
            {
                var child = node.Elements("Directory").FirstOrDefault(e => (string?)e.Attribute("name") == directory);
                if (child is null)
                    node.Add(child = new XElement("Directory", new XAttribute("name", directory)));
                node = child;
            }
            // The hash is the 16-byte MD5 of the content turned into a Guid, and size is the
            // unpacked length.
            node.Add(new XElement("File", new XAttribute("name", parts[^1]), new XAttribute("hash", new Guid(MD5.HashData(bytes))), new XAttribute("size", bytes.Length)));

            // Only vww uses .dat; gzip and the lzma default both use .gz.
            var packed = Path.Combine(Root, "patch", version, path + (compression == "vww" ? ".dat" : ".gz"));
            Directory.CreateDirectory(Path.GetDirectoryName(packed)!);
            File.WriteAllBytes(packed, Pack(bytes, compression));
        }

        Directory.CreateDirectory(Path.Combine(Root, "live"));
        root.Save(Path.Combine(Root, "live", "Manifest.xml"));
    }

    private static byte[] Pack(byte[] data, string? compression)
    {
        var output = new MemoryStream();
        if (compression is null)
        {
            // lzma: the 5 property bytes, the 8-byte length, then the data
            var packed = new MemoryStream();
            // packed is read only after the using block, once disposing the stream has finished
            // the encoder's output.
            using (var lzma = LzmaStream.Create(LzmaEncoderProperties.Default, false, packed))
            {
                lzma.Write(data);
                output.Write(lzma.Properties);
            }
            // The length is written as a long, so it always takes 8 bytes, in the machine's byte
            // order.
            output.Write(BitConverter.GetBytes((long)data.Length));
            output.Write(packed.ToArray());
            return output.ToArray();
        }

        Stream sink = output;
        // For vww the gzip output goes through an AES encryptor, so the file is compressed first
        // and then encrypted.
        if (compression == "vww")
        {
            var aes = Aes.Create();
            aes.Key = new byte[16];
            aes.IV = new byte[16];
            sink = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        }
        // Disposing the GZipStream also disposes sink, which for vww writes the CryptoStream's
        // final block; MemoryStream.ToArray still works after the stream is closed.
        using (var gzip = new GZipStream(sink, CompressionLevel.Optimal))
            gzip.Write(data);
        return output.ToArray();
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, true);
    }
}
