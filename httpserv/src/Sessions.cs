/*
 * In-memory session store held by the server. login checks the credentials and opens a session
 * under a 32-hex-digit id. getSessionFromSID first drops sessions older than ten minutes, then
 * returns the session only when the caller's IP matches. Every access to the dictionary is taken
 * under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace httpserv
{
    public class Sessions
    {

        protected HttpServer serverInstance;

        public Sessions(HttpServer parent)
        {
            serverInstance = parent;
        }

        private Dictionary<String, Session> sessionList = new Dictionary<String, Session>(10);

        protected Session openSession(User user, String IP)
        {
            // Removing the dashes from a Guid string leaves 32 hex digits.
            String sid = Guid.NewGuid().ToString().Replace("-", "");
            Session session = new Session(sid, IP, user);
            lock(sessionList)
                sessionList.Add(sid, session);
            return session;
        }

        public Session login(String username, String password, String IP)
        {
            User user = serverInstance.users.getUserByName(username);
            if (user == null)
                return null;
            if (!user.isPasswordValid(password))
                return null;
            Session session = openSession(user, IP);
            return session;
        }


        public void cleanUp()
        {
            // ensure that we will read sessionList.Values only once
            lock (sessionList)
            {
                // The values are copied first because removing entries while enumerating Values
                // would throw.
                Session[] t = new Session[sessionList.Count];
                sessionList.Values.CopyTo(t, 0);
                for (int i = 0; i < t.Length; i++)
                {
                    // 10 * 60 = 600 seconds, counted from creation and not from last use. A
                    // session therefore ends ten minutes after login however active it is.
                    if (DateTime.Now - t[i].dtConnectionTime > TimeSpan.FromSeconds(10 * 60))
                    {
                        sessionList.Remove(t[i].sid);
                    }
                }
            }
        }

        public Session getSessionFromSID(String sid, String IP)
        {
            cleanUp();
            Session s = null;
            lock (sessionList)
            {
                if (sessionList.ContainsKey(sid))
                    s = sessionList[sid];
            }
            // On an IP mismatch the method returns null but keeps the session stored.
            if (s != null && s.IP == IP)
                return s;
            else
                return null;
        }

    }
}
