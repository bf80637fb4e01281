// Stand-in for the EVRANO desktop app, which is another program and not part of this
// project. It does only what EVRANOHost expects of it: listen on loopback, write its info
// file (port, token, pid), and answer each line that carries its token with
// {"ok":true,"got":<the line>}. It writes nothing to standard output, which it may share
// with the host that started it, and runs until ended.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EVRANO
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string info = File.Exists(Path.Combine(dir, "portable.txt"))
                ? Path.Combine(dir, "data", "ipc.json")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRANO", "ipc.json");
            string token = Guid.NewGuid().ToString("N");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Directory.CreateDirectory(Path.GetDirectoryName(info));
            File.WriteAllText(info, "{\"port\":" + port + ",\"token\":\"" + token + "\",\"pid\":"
                + System.Diagnostics.Process.GetCurrentProcess().Id + "}");
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        var ns = client.GetStream();
                        string line = new StreamReader(ns, Encoding.UTF8).ReadLine();
                        if (line == null) continue; // closed without a line
                        string answer = line.Contains("\"token\":\"" + token + "\"")
                            ? "{\"ok\":true,\"got\":" + line + "}"
                            : "{\"ok\":false,\"error\":\"Bad token\"}";
                        byte[] wire = Encoding.UTF8.GetBytes(answer + "\n");
                        ns.Write(wire, 0, wire.Length);
                    }
                    catch (IOException) { }
                }
            }
        }
    }
}
