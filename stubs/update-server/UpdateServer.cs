/*
 * Stand-in for the maker's update host, which the program names only as updates.example. A small
 * HTTPS server on 127.0.0.1 that works from the files in one folder:
 *   GET /manifest.json          signed envelope for FOLDER/package.exe (its own assembly version,
 *                               size, SHA-256, this server's URL for it, notes from notes.txt)
 *   GET /library/manifest.json  signed envelope for FOLDER/library/library.gz (version.txt beside it)
 *   GET /any/other/path         that file of FOLDER, as it is
 *   POST /api/open, /api/ping, /api/bye   accepted and recorded in FOLDER/usage.log
 * Envelopes are signed with signing-key.xml, whose public half is in update-settings.json, and the
 * connection uses server.pfx, a certificate for 127.0.0.1 that only the tests trust.
 * By hand: mono UpdateServer.exe FOLDER PORT
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class UpdateServer : IDisposable
{
    static readonly string Here = Path.GetDirectoryName(typeof(UpdateServer).Assembly.Location);
    public static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(Here, "server.pfx"), "update-server");
    readonly string folder;
    readonly TcpListener listener;

    public UpdateServer(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    public string Url(string path) { return "https://127.0.0.1:" + Port + "/" + path; }

    /// <summary>
    /// A signed envelope: the payload as base64 and an RSA SHA-256 signature over its bytes.
    /// </summary>
    public static string Envelope(string payload)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Here, "signing-key.xml")));
            string signature = Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
            return "{\"Payload\":\"" + Convert.ToBase64String(bytes) + "\",\"Signature\":\"" + signature + "\"}";
        }
    }

    string Release(string file, string version, string notes)
    {
        byte[] data = File.ReadAllBytes(Path.Combine(folder, file));
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        return Envelope(new JavaScriptSerializer().Serialize(new { Version = version, Size = data.LongLength, Sha256 = hash, Url = Url(file), Notes = notes }));
    }

    void Accept()
    {
        try { for (;;) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }
        catch (Exception) { }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                tls.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                string[] request = ReadLine(tls).Split(' ');
                int length = 0;
                for (string header; (header = ReadLine(tls)).Length > 0;)
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15).Trim());
                byte[] body = new byte[length];
                for (int read = 0; read < length;) read += tls.Read(body, read, length - read);
                string path = Uri.UnescapeDataString(request[1].TrimStart('/'));
                byte[] answer = null;
                if (request[0] == "POST" && path.StartsWith("api/"))
                {
                    lock (this) File.AppendAllText(Path.Combine(folder, "usage.log"), "/" + path + " " + Encoding.UTF8.GetString(body) + "\n");
                    answer = Encoding.UTF8.GetBytes("{}");
                }
                else if (path == "manifest.json")
                {
                    string notes = File.Exists(Path.Combine(folder, "notes.txt")) ? File.ReadAllText(Path.Combine(folder, "notes.txt")) : "";
                    answer = Encoding.UTF8.GetBytes(Release("package.exe", AssemblyName.GetAssemblyName(Path.Combine(folder, "package.exe")).Version.ToString(), notes));
                }
                else if (path == "library/manifest.json")
                    answer = Encoding.UTF8.GetBytes(Release("library/library.gz", File.ReadAllText(Path.Combine(folder, "library", "version.txt")).Trim(), ""));
                else if (!path.Contains("..") && File.Exists(Path.Combine(folder, path)))
                    answer = File.ReadAllBytes(Path.Combine(folder, path));
                string head = answer == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n" : "HTTP/1.1 200 OK\r\nContent-Length: " + answer.Length + "\r\n";
                byte[] headBytes = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
                tls.Write(headBytes, 0, headBytes.Length);
                if (answer != null) tls.Write(answer, 0, answer.Length);
                tls.Flush();
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }
    }

    static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        for (int c; (c = stream.ReadByte()) >= 0 && c != '\n';) if (c != '\r') line.Append((char)c);
        return line.ToString();
    }

    public void Dispose() { listener.Stop(); }

    static void Main(string[] args)
    {
        using (var server = new UpdateServer(args[0], int.Parse(args[1])))
        {
            Console.WriteLine("Serving " + args[0] + " at " + server.Url("manifest.json") + "; Enter stops.");
            Console.ReadLine();
        }
    }
}
