/*
 * Starts the server in a static constructor, with a silent log and an IpAuth handler that answers
 * with acceptIp, then waits until its port takes connections. Each helper opens a new TCP
 * connection, writes the whole request and reads until the server closes it. Parallel test runs
 * are turned off so tests use the server and acceptIp one at a time.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using httpserv;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One HttpServer for the whole run, on the port of the shipped res/config.xml, joined as the
    /// start joins it; requests go to it over TCP as a client sends them.
    /// </summary>
    public static class TestServer
    {
        public static HttpServer server;
        public static bool acceptIp = true;

        static TestServer()
        {
            server = new HttpServer();
            server.logChanged += delegate(string s) { };
            server.IpAuth += delegate(string ip) { return acceptIp; };
            server.Start();
            // Polls up to 50 times, 100 ms apart, about 5 s in all; if the port never opens the
            // loop just ends and later connects fail.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", server.Port).Close();
                    break;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public static byte[] SendBytes(byte[] request)
        {
            TcpClient client = new TcpClient("127.0.0.1", server.Port);
            NetworkStream ns = client.GetStream();
            ns.Write(request, 0, request.Length);
            MemoryStream ms = new MemoryStream();
            // CopyTo returns only when the server closes the connection, so each response must end
            // with a close.
            ns.CopyTo(ms);
            client.Close();
            return ms.ToArray();
        }

        public static string Send(string request)
        {
            return Encoding.UTF8.GetString(SendBytes(Encoding.UTF8.GetBytes(request)));
        }

        public static string Get(string path, string sid)
        {
            return Send("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: test\r\n" + (sid == null ? "" : "Cookie: SID=" + sid + "\r\n") + "\r\n");
        }

        public static string Post(string path, string body, string sid)
        {
            return Send("POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: test\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" + (sid == null ? "" : "Cookie: SID=" + sid + "\r\n") + "\r\n" + body);
        }

        public static string Login()
        {
            // Gives an empty string when the answer sets no SID cookie.
            return Regex.Match(Post("/authent/", "user=admin&pwd=admin", null), "Set-Cookie: SID=([0-9a-f]+)").Groups[1].Value;
        }

        public static string Status(string response)
        {
            // Skips "HTTP/1.1 ", 9 characters, to the three-digit status code.
            return response.Substring(9, 3);
        }

        public static string Header(string response, string name)
        {
            // The first matching header wins; an absent header gives an empty string.
            return Regex.Match(response, "\r\n" + name + ": ([^\r]*)").Groups[1].Value;
        }

        public static string Body(string response)
        {
            return response.Substring(response.IndexOf("\r\n\r\n") + 4);
        }
    }
}
