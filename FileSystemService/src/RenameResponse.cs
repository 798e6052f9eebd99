using System;
using System.Net;
using System.Text;

using httpserv;
using httpserv.Responses;

namespace FileSystemService
{
    /// <summary>
    /// The page of the edit view's rename link: a form that posts the new name (newname) and the
    /// session id as token.
    /// </summary>
    public class RenameResponse : Response
    {
        string sName;
        string sid;

        public RenameResponse(HttpRequest request, string sName, string sid)
            : base(request)
        {
            this.sName = sName;
            this.sid = sid;
        }

        public override bool Send()
        {
            sMime = "text/html; charset=utf-8";
            response = Encoding.UTF8.GetBytes(HtmlPage.docStart1 + HtmlPage.docStart2 +
                "<form method=\"post\" action=\"?action=rename\">Rename " + WebUtility.HtmlEncode(sName) + " : " +
                "<input type=\"text\" name=\"newname\" value=\"" + WebUtility.HtmlEncode(sName) + "\"/><input type=\"hidden\" name=\"token\" value=\"" + sid + "\"/><input type=\"submit\" value=\"OK\"/></form>" +
                HtmlPage.docEnd);
            return SendResponseHeaders();
        }
    }
}
