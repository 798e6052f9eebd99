/*
 * Tests the registry editor and SMS pages through the shared TestServer. Each RegeditTests
 * instance creates a uniquely named key under HKEY_CURRENT_USER and deletes its whole tree in
 * Dispose; every change is posted with the session id as token. MessagingTests writes a temporary
 * contacts.txt beside the program, where the contact store reads it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegeditTests : IDisposable
    {
        string keyName = "BackEndTest" + Guid.NewGuid().ToString("N");
        string url;
        string sid = TestServer.Login();
        string token;

        public RegeditTests()
        {
            Registry.CurrentUser.CreateSubKey(keyName).Close();
            // %2F is an encoded slash: the key path is written slash-separated after the root
            // key's name.
            url = "/regedit/?key=HKEY_CURRENT_USER%2F" + keyName;
            token = "&token=" + sid;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyName);
        }

        [Fact]
        public void WithoutSession_RedirectsToLogin()
        {
            string r = TestServer.Get("/regedit/", null);
            Assert.Equal("302", TestServer.Status(r));
            Assert.Equal("/authent/", TestServer.Header(r, "Location"));
        }

        [Fact]
        public void Root_ListsTheFourRootKeys()
        {
            string r = TestServer.Get("/regedit/", sid);
            foreach (string root in new string[] { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" })
                Assert.Contains("<a href=\"/regedit/?key=/" + root + "\">", r);
        }

        [Fact]
        public void MissingKey_IsReportedOnACompletePage()
        {
            string r = TestServer.Get(url + "%2Fnothere", sid);
            Assert.Contains("Error : the key does not exist", r);
            Assert.EndsWith(httpserv.HtmlPage.docEnd, r);
        }

        [Fact]
        public void SubKey_WithASpace_IsAddedFromTheForm_OnlyWithTheFormsToken()
        {
            // A post without the token adds no key and shows an error, yet the page still offers a
            // form carrying the right token.
            string r = TestServer.Post(url, "newkey=forged", sid);
            Assert.Contains("Error : the form was not sent from this page", r);
            Assert.Null(Registry.CurrentUser.OpenSubKey(keyName + "\\forged"));
            Assert.Contains("<input type=\"hidden\" name=\"token\" value=\"" + sid + "\"/>", r);

            r = TestServer.Post(url, "newkey=my+sub+key" + token, sid);
            Assert.Contains("Key added", r);
            Assert.Contains("/>my sub key</a>", r);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(keyName + "\\my sub key"));
        }

        [Fact]
        public void Values_AreAddedChangedAndReadBack()
        {
            // 4000000000 exceeds int.MaxValue but fits an unsigned 32-bit DWORD, and it must read
            // back unchanged.
            Assert.Contains("Value added", TestServer.Post(url, "regvalue=count&valuedata=4000000000&datatype=DWord" + token, sid));
            // %0D%0A decodes to CR LF, which splits the MultiString into one string per line, as
            // the registry read at the end confirms.
            Assert.Contains("Value added", TestServer.Post(url, "regvalue=lines&valuedata=one%0D%0Atwo&datatype=MultiString" + token, sid));
            Assert.Contains("Value added", TestServer.Post(url, "regvalue=text&valuedata=old&datatype=String" + token, sid));
            // value= instead of regvalue= updates an existing value rather than adding one.
            string r = TestServer.Post(url, "value=text&valuedata=new+text&datatype=String" + token, sid);
            Assert.Contains("Value updated", r);
            Assert.Contains(">count</a> = 4000000000<br/>", r);
            Assert.Contains(">lines</a> = one\r\ntwo<br/>", r);
            Assert.Contains(">text</a> = new text<br/>", r);
            Assert.Equal(new string[] { "one", "two" }, Registry.CurrentUser.OpenSubKey(keyName).GetValue("lines"));
        }

        [Fact]
        public void MalformedDWord_ShowsTheError()
        {
            // The FormatException's text is shown on the page and nothing is written.
            string r = TestServer.Post(url, "regvalue=count&valuedata=12x&datatype=DWord" + token, sid);
            Assert.Contains("Error : System.FormatException", r);
            Assert.Null(Registry.CurrentUser.OpenSubKey(keyName).GetValue("count"));
        }
    }

    public class MessagingTests
    {
        [Fact]
        public void SmsPage_ListsContactsWithAMobileNumber()
        {
            string contacts = Util.AppPath.getAppPath() + "/contacts.txt";
            // The first name checks that <, > and & are HTML-escaped, and the contact with an
            // empty number is left out of the list.
            File.WriteAllText(contacts, "Alice <A&B>;+33 6 12 34 56 78\nBob;\nCarol;0612\n");
            try
            {
                // No cookie is sent: the SMS page answers without a session.
                string r = TestServer.Get("/sms/", null);
                Assert.Contains("Contacts : <br/>Alice &lt;A&amp;B&gt;<br/>Carol<br/>Recipient(s)", r);
                Assert.Contains("<textarea", r);
            }
            finally
            {
                File.Delete(contacts);
            }
        }
    }
}
