/*
 * One logged-in user's session: a random id, the client IP it is bound to, and its creation time,
 * which Sessions uses for expiry.
 */
using System;

namespace httpserv
{
    public class Session
    {
        public User user;
        public DateTime dtConnectionTime;
        public String sid;
        public String IP;


        public Session(String sid, String IP, User user)
        {
            this.user = user;
            this.sid = sid;
            this.IP = IP;
            // Local time, matching the DateTime.Now comparison used in cleanup.
            dtConnectionTime = DateTime.Now;

        }

    }
}
