/*
 * Renders the login page: an HtmlPage titled with the localized "appname" text and linked to
 * /style.css. The body comes from the "login" template when the user agent contains "MSIE 7" or
 * "MSIE 8", and from "loginbasic" otherwise. The page is sent as ASCII with status OK.
 */
using System;
using System.Text;
using System.Net.Sockets;
using httpserv.Responses;

namespace httpserv.Services
{
    class AuthentResponse : Response
    {
        public AuthentResponse(HttpRequest request)
            : base(request)
        {
        }

        public override bool Send()
        {
            HtmlPage hp = new HtmlPage();
            hp.title = Languages.getText("appname");
            hp.styleSheets.Add("/style.css");
            if (request.SUserAgent != null && (request.SUserAgent.IndexOf("MSIE 7") != -1 || request.SUserAgent.IndexOf("MSIE 8") != -1))
            {
                hp.loadTemplate("login");
            }
            else
            {
                hp.loadTemplate("loginbasic");
            }
            

            // ASCII encoding turns any non-ASCII character of the rendered page into '?'.
            response = System.Text.Encoding.ASCII.GetBytes(hp.ToString());
            SendResponseHeaders();
            return true;
        }
    }
}
