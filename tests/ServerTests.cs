/*
 * Tests the core server through the shared TestServer: static pages from res/public beside the
 * program, conditional GETs, path decoding and the refusal of paths that leave that folder, login
 * and sessions, form decoding, refusal of an unapproved address, and a header that arrives slowly.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using httpserv;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        static string publicFolder = Util.AppPath.getAppPath() + "/res/public/";

        [Fact]
        public void HomePage_IsDefaultHtml_AndAnswers304WhenNotModified()
        {
            string r = TestServer.Get("/", null);
            Assert.Equal("200", TestServer.Status(r));
            Assert.Equal(File.ReadAllText(publicFolder + "default.html"), TestServer.Body(r));
            Assert.Contains("href=\"/fs/\"", r);
            Assert.DoesNotContain("<%=", r);

            // Sending Last-Modified back as If-Modified-Since must give 304 with an empty body.
            string r2 = TestServer.Send("GET / HTTP/1.1\r\nIf-Modified-Since: " + TestServer.Header(r, "Last-Modified") + "\r\n\r\n");
            Assert.Equal("304", TestServer.Status(r2));
            Assert.Equal("", TestServer.Body(r2));
        }

        [Fact]
        public void Paths_AreDecoded_AndMayNotClimbOutOfPublic()
        {
            // %64 decodes to d, so this asks for default.html.
            Assert.Equal("200", TestServer.Status(TestServer.Get("/%64efault.html", null)));
            Assert.Equal("404", TestServer.Status(TestServer.Get("/nothere", null)));
            Assert.Equal(File.ReadAllText(publicFolder + "error404.html"), TestServer.Body(TestServer.Get("/nothere", null)));
            // Both the encoded and the plain .. are answered 500, so no request reaches users.xml
            // above the public folder.
            Assert.Equal("500", TestServer.Status(TestServer.Get("/%2e%2e/users.xml", null)));
            Assert.Equal("500", TestServer.Status(TestServer.Get("/../users.xml", null)));
        }

        [Fact]
        public void LoginForm_FillsEachPlaceholderOfALine()
        {
            string r = TestServer.Get("/authent/", null);
            Assert.Equal("200", TestServer.Status(r));
            Assert.Contains("<form method=\"post\" action=\"/authent/\">", r);
            Assert.Contains("<p>User : <input type=\"text\" name=\"user\"/> Password : <input type=\"password\" name=\"pwd\"/></p>", r);
        }

        [Fact]
        public void Login_OpensASession_OnlyWithTheRightPassword()
        {
            // Both this and Login's admin/admin succeed, while admin/Admin below fails: the user
            // name may differ in case, the password may not.
            string r = TestServer.Post("/authent/", "user=Admin&pwd=admin", null);
            Assert.Equal("301", TestServer.Status(r));
            Assert.Equal("/", TestServer.Header(r, "Location"));
            string sid = TestServer.Header(r, "Set-Cookie").Replace("SID=", "").Replace("; path=/", "");
            Session s = TestServer.server.sessions.getSessionFromSID(sid, "127.0.0.1");
            Assert.NotNull(s);
            Assert.True(s.user.IsAdmin);
            Assert.Null(TestServer.server.sessions.getSessionFromSID(sid, "127.0.0.2"));

            r = TestServer.Post("/authent/", "user=admin&pwd=Admin", null);
            Assert.Equal("403", TestServer.Status(r));
            Assert.DoesNotContain("Set-Cookie", r);
        }

        [Fact]
        public void FormValues_DecodePlusAndEscapes()
        {
            // + becomes a space and %2B a plus; %2541 is decoded once, to %41, not to A; a cut-off
            // escape like %4 throws.
            Assert.Equal("a b+cA%41", HttpRequest.UrlDecode("a+b%2Bc%41%2541"));
            Assert.Throws<InvalidUrlException>(delegate { HttpRequest.UrlDecode("a%4"); });
            // Login fields are read from a GET's query string as well.
            Assert.Equal("301", TestServer.Status(TestServer.Send("GET /authent/?user=%61dmin&pwd=admi%6e HTTP/1.1\r\n\r\n")));
        }

        [Fact]
        public void RefusedAddress_IsClosedWithoutReply()
        {
            // acceptIp makes the IpAuth handler refuse, and clearing authorizedIPs makes the
            // server ask again; the refused connection is closed with no bytes sent.
            TestServer.acceptIp = false;
            TestServer.server.authorizedIPs.Clear();
            try
            {
                Assert.Equal("", TestServer.Get("/", null));
            }
            finally
            {
                TestServer.acceptIp = true;
            }
            Assert.Equal("200", TestServer.Status(TestServer.Get("/", null)));
        }

        [Fact]
        public void SlowHeader_IsStillAnswered()
        {
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            TcpClient client = new TcpClient("127.0.0.1", TestServer.server.Port);
            NetworkStream ns = client.GetStream();
            foreach (byte b in request)
            {
                ns.WriteByte(b);
                // The bytes are spread over about seven seconds, so the header arrives in many
                // small pieces.
                Thread.Sleep(7000 / request.Length);
            }
            StreamReader sr = new StreamReader(ns);
            string r = sr.ReadToEnd();
            client.Close();
            Assert.Equal("200", TestServer.Status(r));
        }
    }
}
