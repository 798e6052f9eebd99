/*
 * Handles /authent. A POST, or a GET carrying a user parameter, tries to log in with the
 * lower-cased user and pwd. Success gives a 301 to "/" that sets the SID cookie, and anything else
 * gives 403. Every other request gets the login page.
 */
using System;
using System.Net.Sockets;

namespace httpserv.Services
{
    class AuthentService : Service
    {


        public AuthentService() : base()
        {

        }

        public override bool Exec()
        {
            Responses.Response r = null;
            // A POST lacking user or pwd still takes this branch and ends with 403, not the login
            // page.
            if (Request.HttpMethod == "POST" || (Request.HttpMethod == "GET" && Request.AllParams["user"] != null))
            {
                String user = Request.AllParams["user"];
                String pwd = Request.AllParams["pwd"];
                Session s = null;
                if (user != null && pwd != null)
                {
                    user = user.ToLower();
                    User u = Request.ServerInstance.users.getUserByName(user);
                    if (u != null)
                    {
                        String IP = httpserv.Utils.ClientIP.getClientIP(Request.client);
                        // The session is bound to this IP, and later lookups from any other
                        // address get no session.
                        s = Request.ServerInstance.sessions.login(user, pwd, IP);
                    }

                }

                if (s != null)
                {
                    r = new Responses.ErrorResponse(this.Request, Responses.Response.ResponseType.MOVED_PERMANENTLY);
                    r.newLocation = "/";
                    r.sAuthent = s.sid;
                }
                else
                {
                    r = new Responses.ErrorResponse(this.Request, Responses.Response.ResponseType.ACCESS_FORBIDDEN);
                }
            }
            if (r == null)
                r = new AuthentResponse(Request);
            r.Send();
            // Stored so the caller can read the response's fields, such as mustCloseConnection,
            // after sending.
            this.response = r;

            return true;
        }
    }
}
