/*
 * Builds the HTML page for sending an SMS. It writes the response headers, then the page head with
 * a stylesheet and a script, then one encoded line per Outlook contact that has a mobile number,
 * then a form with a message text area and a submit button. One Outlook session supplies the
 * contacts and the SMS account and is then disposed. MAPI is then initialized, logged on and off,
 * and uninitialized before the closing markup is sent.
 */
using System;

using httpserv;
using httpserv.Responses;

using Microsoft.WindowsMobile.PocketOutlook;

namespace MessagingService
{
    internal class MessagingResponse : Response
    {
        public MessagingResponse(HttpRequest req) : base(req)
        {}

        /// <summary>
        /// Writes strictly in sequence: headers first, then the document start, the head links, the
        /// body and the closing markup; returns true on every path.
        /// </summary>
        public override bool Send()
        {
            SendResponseHeaders();
            
            SendData(HtmlPage.docStart1);

            SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
            SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
            
            SendData(HtmlPage.docStart2);

            SendData("<h1>Send an SMS</h1>");

            OutlookSession myOutlookSession = new OutlookSession();
            ContactFolder contacts = myOutlookSession.Contacts;

            SendData("Contacts : <br/>");

            int i;
            Contact _item;
            // Count is read again on each pass, and contacts whose mobile number is an empty
            // string get no line.
            for( i=0; i< contacts.Items.Count ;i++)
            {
                _item=contacts.Items[i];
                if(_item.MobileTelephoneNumber != "")
                {
                    // Encoding makes characters such as < or & in a contact's text show as text
                    // rather than act as markup.
                    SendData(HtmlEncode(_item.ToString())+"<br/>");
                }
                
            }

            SendData("Recipient(s) :<br/>");

            SendData("<br/>");

            SendData("Message body :<br/>");

            SendData("<form method=\"post\" action=\"\">");
            SendData("<textarea cols=\"80\" rows=\"3\"></textarea><br/>");
            SendData("<input type=\"submit\" value=\"Send\"/>");
            SendData("</form>");

            SmsAccount account = myOutlookSession.SmsAccount;
            // the session's native handle is released once the page has what it needs
            myOutlookSession.Dispose();

            // each MAPI session that logs on logs off, and each initialization that succeeds is undone
            if (Util.MAPI.MAPIInitialize(IntPtr.Zero) == 0)
            {
                Util.MAPI.IMAPISession mapiSession= null;

                // Logoff runs only when logon returned zero, while uninitialize runs whenever
                // initialize returned zero, whatever logon returned.
                if (Util.MAPI.MAPILogonEx(0,null,null,0, ref mapiSession) == 0)
                    mapiSession.Logoff(0, 0, 0);
                Util.MAPI.MAPIUninitialize();
            }

            SendData("");

            SendData(HtmlPage.docEnd);

            return true;
        }

        private static string HtmlEncode(string text)
        {
            if (text == null)
                return "";
            // Ampersand is replaced first so the entities added by later replacements are not
            // escaped again; "a<b & c" becomes "a&lt;b &amp; c".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                       .Replace("\"", "&quot;").Replace("'", "&#39;");
        }
    }
}
