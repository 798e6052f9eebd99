/*
 * Drives the file-system pages through the shared TestServer. xUnit builds a new instance per
 * test, so each test gets a fresh temporary folder, reached under the "My Device" root by its
 * absolute path, and a session from its own login; Dispose deletes the folder with everything in
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace Tests
{
    public class FileSystemTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps each test's folder apart from any other.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), "fstest" + Guid.NewGuid().ToString("N"));
        string url;
        string sid = TestServer.Login();

        public FileSystemTests()
        {
            Directory.CreateDirectory(folder);
            // The absolute temp path follows "My Device" directly, e.g.
            // /fs/My%20Device/tmp/fstest.../ where the path starts with a slash.
            url = "/fs/My%20Device" + folder + "/";
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        void MakeImage(string path, int w, int h)
        {
            Bitmap b = new Bitmap(w, h);
            b.Save(path, ImageFormat.Png);
            b.Dispose();
        }

        static byte[] BodyBytes(byte[] response)
        {
            // The first blank line ends the headers; ASCII decoding keeps one char per byte, so
            // the char index is also the byte index into the raw JPEG response.
            int i = Encoding.ASCII.GetString(response).IndexOf("\r\n\r\n") + 4;
            byte[] body = new byte[response.Length - i];
            Array.Copy(response, i, body, 0, body.Length);
            return body;
        }

        [Fact]
        public void WithoutSession_RedirectsToLogin()
        {
            string r = TestServer.Get("/fs/", null);
            Assert.Equal("302", TestServer.Status(r));
            Assert.Equal("/authent/", TestServer.Header(r, "Location"));
            // A session id that names no session is redirected as well, here on the /xml/ route.
            Assert.Equal("302", TestServer.Status(TestServer.Get("/xml/", "0123")));
        }

        [Fact]
        public void Overview_ShowsDeviceAndDiskSpace()
        {
            string r = TestServer.Get("/fs/", sid);
            Assert.Equal("200", TestServer.Status(r));
            Assert.Contains("Common folders", r);
            Assert.Contains("<a href=\"My Device/\">", r);
            Assert.Matches("[0-9]+ MB remaining of [1-9][0-9]* MB", r);
        }

        [Fact]
        public void ClassicListing_HasRelativeLinksAndSizes_AndFolderUrlsEndWithSlash()
        {
            Directory.CreateDirectory(folder + "/sub");
            File.WriteAllBytes(folder + "/a.txt", new byte[2000]);
            string r = TestServer.Get(url, sid);
            Assert.Contains("<div class=\"list\">", r);
            Assert.Contains("<a href=\"sub/\">", r);
            Assert.Contains("<a href=\"a.txt\">", r);
            // 2000 bytes is under 2048, so "2 ko" means the size is rounded or counted in
            // thousands, not truncated in units of 1024.
            Assert.Contains(">2 ko<", r);

            r = TestServer.Get(url + "sub", sid);
            // A folder asked for without its trailing slash gets a 301 to the slash form, so
            // relative links in the listing resolve inside it; the Location holds the decoded
            // path, with a space for %20.
            Assert.Equal("301", TestServer.Status(r));
            Assert.Equal(url.Replace("%20", " ") + "sub/", TestServer.Header(r, "Location"));
            Assert.Equal("404", TestServer.Status(TestServer.Get(url + "nothere/", sid)));
        }

        [Fact]
        public void Views_FollowTheFolderContent_AndLongFolderLinksOpenTheFolder()
        {
            string longName = "a folder with a long name";
            Directory.CreateDirectory(folder + "/pics/" + longName);
            MakeImage(folder + "/pics/1.png", 10, 10);
            MakeImage(folder + "/pics/2.png", 10, 10);
            File.WriteAllText(folder + "/pics/n.txt", "x");
            string r = TestServer.Get(url + "pics/", sid);
            Assert.Contains("<img src=\"1.png?w=128\"/>", r);
            Assert.Contains("href=\"" + longName + "/\">", r);
            // The displayed folder name is cut to its first 14 characters plus "..." while the
            // link keeps the full name; the request below checks that link, escaped, opens the
            // folder.
            Assert.Contains(">a folder with ...</a>", r);
            Assert.Equal("200", TestServer.Status(TestServer.Get(url + "pics/" + Uri.EscapeUriString(longName) + "/", sid)));

            Directory.CreateDirectory(folder + "/music");
            File.WriteAllText(folder + "/music/1.mp3", "x");
            File.WriteAllText(folder + "/music/folder.jpg", "x");
            r = TestServer.Get(url + "music/", sid);
            // mp3 files bring an audio player with play links, and folder.jpg is shown as the
            // cover image.
            Assert.Contains("<audio", r);
            Assert.Contains("javascript:play(", r);
            Assert.Contains("<img src=\"folder.jpg\"", r);
        }

        [Fact]
        public void Files_AreSentWithTheirType_OrAsDownload()
        {
            File.WriteAllText(folder + "/a.txt", "hello");
            string r = TestServer.Get(url + "a.txt", sid);
            Assert.Equal("text/plain", TestServer.Header(r, "Content-Type"));
            Assert.Equal("hello", TestServer.Body(r));

            // mode=download overrides the extension's type with octet-stream and an attachment
            // disposition.
            r = TestServer.Get(url + "a.txt?mode=download", sid);
            Assert.Equal("application/octet-stream", TestServer.Header(r, "Content-Type"));
            Assert.Equal("attachment; filename=a.txt", TestServer.Header(r, "Content-Disposition"));
            Assert.Equal("hello", TestServer.Body(r));
        }

        [Fact]
        public void Thumbnail_IsAJpegWithinTheSize()
        {
            MakeImage(folder + "/big.png", 200, 100);
            // Raw bytes are used because the JPEG body must not go through the UTF-8 decoding that
            // Send applies.
            byte[] r = TestServer.SendBytes(Encoding.ASCII.GetBytes("GET " + url + "big.png?w=64 HTTP/1.1\r\nCookie: SID=" + sid + "\r\n\r\n"));
            Assert.Contains("Content-Type: image/jpeg", Encoding.ASCII.GetString(r));
            Image image = Image.FromStream(new MemoryStream(BodyBytes(r)));
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            // Only w=64 is sent; the 200x100 image comes out 64x32, its 2:1 ratio kept.
            Assert.Equal(64, image.Width);
            Assert.Equal(32, image.Height);
        }

        [Fact]
        public void XmlListing_GivesFoldersAndFilesWithSizes()
        {
            Directory.CreateDirectory(folder + "/sub");
            File.WriteAllText(folder + "/a.txt", "hello");
            string r = TestServer.Get(url.Replace("/fs/", "/xml/"), sid);
            Assert.Equal("text/xml; charset=utf-8", TestServer.Header(r, "Content-Type"));
            XmlDocument doc = new XmlDocument();
            // TrimStart drops a leading byte-order mark if one is there.
            doc.LoadXml(TestServer.Body(r).TrimStart('\uFEFF'));
            Assert.Equal("sub", doc.SelectSingleNode("/folder/folder/@name").Value);
            Assert.Equal("a.txt", doc.SelectSingleNode("/folder/file/@name").Value);
            Assert.Equal("5", doc.SelectSingleNode("/folder/file/@size").Value);

            doc.LoadXml(TestServer.Body(TestServer.Get("/xml/", sid)).TrimStart('\uFEFF'));
            Assert.Equal(0, doc.DocumentElement.ChildNodes.Count);
        }

        [Fact]
        public void Upload_StoresTheFileInUploadedFiles()
        {
            byte[] data = new byte[40000];
            // A fixed seed gives the same 40000 bytes every run, so the stored file can be
            // compared byte for byte.
            new Random(1).NextBytes(data);
            MemoryStream body = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes("--XYZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"up.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--XYZ--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            MemoryStream request = new MemoryStream();
            byte[] header = Encoding.ASCII.GetBytes("POST " + url + "?mode=upload&token=" + sid + " HTTP/1.1\r\nCookie: SID=" + sid + "\r\nContent-Type: multipart/form-data; boundary=XYZ\r\nContent-Length: " + body.Length + "\r\n\r\n");
            request.Write(header, 0, header.Length);
            body.WriteTo(request);

            string r = Encoding.ASCII.GetString(TestServer.SendBytes(request.ToArray()));
            // A successful upload answers 302 and writes into an "Uploaded files" folder created
            // inside the target folder.
            Assert.Equal("302", TestServer.Status(r));
            Assert.Equal(data, File.ReadAllBytes(folder + "/Uploaded files/up.bin"));
        }

        [Fact]
        public void Upload_TakesEmptyFileInputs_SharedNames_LargeAndNonAsciiFields()
        {
            string note = new string('x', 20000);
            // An empty file input comes first, two file parts share the name "file", and a
            // 20000-character plain field comes last.
            string body = "--XYZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"\"\r\n\r\n\r\n" +
                "--XYZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.txt\"\r\n\r\nAAA\r\n" +
                "--XYZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"b.txt\"\r\n\r\nBBB\r\n" +
                "--XYZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\n" + note + "\r\n--XYZ--\r\n";
            string request = " HTTP/1.1\r\nCookie: SID=" + sid + "\r\nContent-Type: multipart/form-data; boundary=XYZ\r\nContent-Length: " + body.Length + "\r\n\r\n" + body;
            Assert.Equal("403", TestServer.Status(TestServer.Send("POST " + url + "?mode=upload" + request)));
            // Without the token the upload is refused before anything is written, so the folder is
            // not even created.
            Assert.False(Directory.Exists(folder + "/Uploaded files"));

            string r = TestServer.Send("POST " + url + "?mode=upload&token=" + sid + request);
            Assert.Equal("302", TestServer.Status(r));
            Assert.Equal("AAA", File.ReadAllText(folder + "/Uploaded files/a.txt"));
            Assert.Equal("BBB", File.ReadAllText(folder + "/Uploaded files/b.txt"));
            Assert.Equal(note, File.ReadAllText(folder + "/Uploaded files/note"));
            // Three files only: the empty file input leaves nothing behind, and the plain field is
            // stored under its own name.
            Assert.Equal(3, Directory.GetFiles(folder + "/Uploaded files").Length);

            // Part is driven directly to check that a field's bytes are decoded as UTF-8; each
            // accented letter takes two bytes.
            httpserv.Part part = new httpserv.Part(folder);
            byte[] text = Encoding.UTF8.GetBytes("d\u00e9j\u00e0 vu");
            part.addData(text, 0, text.Length);
            part.close();
            Assert.Equal("d\u00e9j\u00e0 vu", part.value);
        }

        [Fact]
        public void EditView_DeletesAndRenames()
        {
            File.WriteAllText(folder + "/a.txt", "hello");
            Directory.CreateDirectory(folder + "/sub/inner");
            string r = TestServer.Get(url + "?mode=edit", sid);
            Assert.Contains("<a href=\"a.txt?action=rename\">", r);
            // Delete and upload links carry the session id as token, the & written as &amp; inside
            // the attribute.
            Assert.Contains("<a href=\"a.txt?action=delete&amp;token=" + sid + "\">", r);
            Assert.Contains("action=\"?mode=upload&amp;token=" + sid + "\"", r);

            r = TestServer.Get(url + "a.txt?action=rename", sid);
            Assert.Contains("name=\"newname\" value=\"a.txt\"", r);
            Assert.Contains("name=\"token\" value=\"" + sid + "\"", r);
            // A valid cookie alone is not enough: a rename post without the token is refused with
            // 403.
            Assert.Equal("403", TestServer.Status(TestServer.Post(url + "a.txt?action=rename", "newname=forged.txt", sid)));
            // In the form body + decodes to a space, so the file becomes "b c.txt", and the
            // redirect goes back to the folder's edit view.
            r = TestServer.Post(url + "a.txt?action=rename", "newname=b+c.txt&token=" + sid, sid);
            Assert.Equal("302", TestServer.Status(r));
            Assert.Equal(url.Replace("%20", " ") + "?mode=edit", TestServer.Header(r, "Location"));
            Assert.Equal("hello", File.ReadAllText(folder + "/b c.txt"));
            Assert.False(File.Exists(folder + "/a.txt"));

            r = TestServer.Get(url + "sub/?action=delete&token=" + sid, sid);
            Assert.Equal(url.Replace("%20", " ") + "?mode=edit", TestServer.Header(r, "Location"));
            Assert.False(Directory.Exists(folder + "/sub"));
            TestServer.Get(url + "b%20c.txt?action=delete&token=" + sid, sid);
            Assert.False(File.Exists(folder + "/b c.txt"));

            File.WriteAllText(folder + "/kept.txt", "x");
            // Without a session the delete redirects to login; with a session but no token it gets
            // 403; either way the file stays.
            Assert.Equal("302", TestServer.Status(TestServer.Get(url + "kept.txt?action=delete", null)));
            Assert.Equal("403", TestServer.Status(TestServer.Get(url + "kept.txt?action=delete", sid)));
            Assert.True(File.Exists(folder + "/kept.txt"));
        }
    }
}
