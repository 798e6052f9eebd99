/*
 * Parses one HTTP request whose raw header bytes the caller has already put into ms. Process
 * decodes those bytes and logs each line with passwords and cookies masked. It reads the method
 * and path from the first line, splits any query string into GetParams, and records the known
 * headers and cookies. It then sets authentication from the SID cookie via the server's session
 * store. For urlencoded forms it reads exactly Content-Length body bytes from the network stream
 * into PostParams. Process must be called once, after ms is filled, because it closes ms and sets
 * it to null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using httpserv.Utils;



namespace httpserv
{
    public class HttpRequest
    {
        NetworkStream ns;
        HttpServer serverInstance;
        public int threadId;

        /// <summary>
        /// Built over the same dictionary objects as postParams and getParams, so it sees every
        /// value Process adds to them later.
        /// </summary>
        public CAllParams AllParams;

        public HttpServer ServerInstance
        {

            get
            {
                return serverInstance;
            }
        }

        public NetworkStream networkStream
        {
            get
            {
                return ns;
            }
        }

        private Dictionary<String, String> getParams = new Dictionary<String, String>(5);
        public Dictionary<String, String> GetParams { get { return getParams; } }

        private Dictionary<String, String> postParams = new Dictionary<String, String>(5);
        public Dictionary<String, String> PostParams {get { return postParams; }}

        private Dictionary<String, String> cookies = new Dictionary<String, String>(1);
        public Dictionary<String, String> Cookies { get { return cookies; } }

        protected String requestedPath;
        
        private String httpMethod;
        public String HttpMethod { get { return httpMethod; } }

        private AuthentStateType authentication;
        public AuthentStateType Authentication { get {return authentication;}   set {authentication = value;} } 

        public String sRequestedPath
        {
            get
            {
                return requestedPath;
            }
        
        }
        private String sifModified;
        public String sIfModified
        {
                get
                {
                    return sifModified;
                }
        }

        private String contentType;
        public String ContentType{get{return contentType;}}

        private String uaPixels; // no browser uses it
        public String UaPixels { get { return uaPixels; } }
        
        private String sUserAgent;
        public String SUserAgent { get { return sUserAgent; } }
        

        protected String sConnection;
        
        protected String sReferer;
        
        private int nContentLength;
        public int ContentLength { get { return nContentLength; } }

        private bool keepAlive;
        public bool KeepAlive { get { return keepAlive; } }

        public String host;

        public TcpClient client;

        /// <summary>
        /// Receives the raw header bytes, up to and including the blank line, before Process runs.
        /// It is null afterwards.
        /// </summary>
        public MemoryStream ms;

        // use a regex to match the validity of the header
        private Regex regHeader = new Regex("^(?<name>.+): (?<value>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The greedy path group stops at the last " HTTP/". For example, "GET /a/b?x=1 HTTP/1.1"
        /// gives method "GET" and path "/a/b?x=1".
        /// </summary>
        private Regex regRequest = new Regex("^(?<method>[a-z]+) (?<path>.+) HTTP/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public HttpRequest(HttpServer serverInstance, TcpClient client)
        {
            AllParams = new CAllParams(postParams, getParams);
            nContentLength = 0;
            ns = client.GetStream();            
            this.client = client;
            this.serverInstance = serverInstance;

            ms = new MemoryStream(1024);
        }

        /// <summary>
        /// Process the content of the http header.
        /// </summary>
        public void Process()
        {
            // Splitting on '\r' alone leaves each later line starting with '\n', which the loop
            // trims. The final CRLFCRLF therefore yields trailing empty lines, which regHeader
            // does not match.
            String header = Encoding.GetEncoding(1252).GetString(ms.ToArray(), 0, (int)ms.Length);
            String[] lines = header.Split('\r');
            
            for (int i = 0; i < lines.Length; i++ )
            {
                lines[i] = lines[i].TrimStart('\n');
                serverInstance.WriteToEventLog(222, maskSecrets(lines[i]), true);
            }
            ms.Close();
            ms = null;
            // process

            if (lines.Length == 0)
                throw new Exception("Not an HTTP header");
            String firstLine = lines[0];
            Match m = regRequest.Match(firstLine);
            if (m.Success)
            {
                // Upper-cased, so "get" is accepted, but anything other than GET or POST aborts
                // the request with an exception.
                httpMethod = m.Result("${method}").ToUpper();
                if (httpMethod != "GET" && httpMethod != "POST")
                    throw new Exception("Unexpected HTTP method : " + httpMethod);
                requestedPath = m.Result("${path}");

                int idxGet = -1;
                int idxGet2 = -1;
                // The query starts at the first '?' or, if there is none, at the first "%3f" in
                // any case. Because of short-circuit evaluation idxGet2 stays -1 when a '?' is
                // found, which selects a 1-character skip instead of 3. For example, "/page%3Fa=1"
                // gives path "/page" and query "a=1".
                if ((idxGet = requestedPath.IndexOf('?')) != -1
                    || (idxGet2 = requestedPath.ToLower().IndexOf("%3f")) != -1)
                {
                    String getstring = requestedPath;
                    if (idxGet == -1)
                        idxGet = idxGet2;

                    requestedPath = getstring.Substring(0, idxGet);
                    getstring = getstring.Substring(idxGet + (idxGet2 == -1 ? 1 : 3));

                    readParams(getstring, getParams);
                }

                // Percent-decoding runs only after the query has been cut off, so "/my%20file"
                // becomes "/my file".
                requestedPath = Uri.UnescapeDataString(requestedPath);
            }
            else
                throw new Exception("Not a valid HTTP header");

            // read other lines
            String cookiesList = null;
            // Header names match case-insensitively. Lines that do not fit "name: value" are
            // ignored, and a repeated header keeps its last value.
            for (int i = 1; i < lines.Length; i++)
            {
                m = regHeader.Match(lines[i]);
                if (m.Success)
                {
                    switch (m.Result("${name}").ToLower())
                    {
                        case "if-modified-since":
                            sifModified = m.Result("${value}");
                            break;
                        case "cookie":
                            cookiesList = m.Result("${value}");
                            break;
                        case "referer":
                            sReferer = m.Result("${value}");
                            break;
                        case "user-agent":
                            sUserAgent = m.Result("${value}");
                            break;
                        case "connection":
                            sConnection = m.Result("${value}");
                            break;
                        case "content-length":
                            // int.Parse throws on text that is not a number or that overflows an
                            // int, and negative values are rejected. Either way the request is
                            // aborted.
                            nContentLength = int.Parse(m.Result("${value}"));
                            if (nContentLength < 0)
                                throw new Exception("Invalid Content-Length");
                            break;
                        case "content-type":
                            contentType = m.Result("${value}");
                            break;
                        case "ua-pixels":
                            uaPixels = m.Result("${value}");
                            break;
                        case "host":
                            host = m.Result("${value}");
                            break;
                    }

                }
            }

            // This is an exact, case-sensitive comparison, so "keep-alive" or "Keep-Alive,
            // Upgrade" leaves keepAlive false.
            if (sConnection == "Keep-Alive")
                keepAlive = true;
            else //it's useless because no one assumes that the client will try to keep the connection alive. However, the flag's implementation is there to avoid waiting for the timeout with clients that do not close the connection 
                keepAlive = false; 


            // read cookies
            if (cookiesList != null)
            {
                // Each segment is trimmed and split on '='. "a=b=c" keeps only "b" as the value,
                // and a bare name gets null. A repeated cookie name makes Dictionary.Add throw.
                String[] cookiesPara = cookiesList.Split(';');
                foreach (String s in cookiesPara)
                {
                    String[] ck = s.Trim().Split('=');
                    if (ck.Length == 1)
                        cookies.Add(UrlDecode(ck[0]), null);
                    else
                        cookies.Add(UrlDecode(ck[0]), UrlDecode(ck[1]));
                }
            }

            {
                // A missing SID, an unknown or expired session, or a session opened from another
                // IP all give NOT_TRIED. A valid session gives one of the two success states,
                // depending on the user's admin flag.
                if (cookies.ContainsKey("SID"))
                {
                    Session s = serverInstance.sessions.getSessionFromSID(cookies["SID"], ClientIP.getClientIP(client));
                    if (s == null)
                        authentication = AuthentStateType.NOT_TRIED;
                    else
                    {
                        if (s.user.IsAdmin)
                            authentication = AuthentStateType.SUCCESSFULL_ADMIN;
                        else
                            authentication = AuthentStateType.SUCCESSFULL;
                    }
                }
                else
                    authentication = AuthentStateType.NOT_TRIED;
            }

            {
                // A body is read only for urlencoded forms, with or without a charset parameter.
                // Other content types leave their bytes on the stream, where the next keep-alive
                // request would read them as a header.
                if (nContentLength != 0)
                {
                    // The prefix check is case-sensitive, so "application/x-www-form-urlencoded;
                    // charset=utf-8" also matches.
                    if (ContentType != null && ContentType.StartsWith("application/x-www-form-urlencoded"))
                    {
                        MemoryStream body = new MemoryStream();
                        // The buffer holds at most 4096 bytes. For example, Content-Length 10000
                        // is read in chunks of at most 4096, 4096 and 1808 bytes. If the stream
                        // ends early, the shorter body is parsed as it is.
                        byte[] buffer = new byte[Math.Min(nContentLength, 4096)];
                        int read = 0;
                        while (read < nContentLength)
                        {
                            int n = ns.Read(buffer, 0, Math.Min(buffer.Length, nContentLength - read));
                            if (n <= 0)
                                break;
                            body.Write(buffer, 0, n);
                            read += n;
                        }
                        // ASCII decoding turns any byte above 127 into '?'. Percent escapes
                        // survive and are decoded by UrlDecode inside readParams.
                        String s = Encoding.ASCII.GetString(body.ToArray(), 0, (int)body.Length);
                        body.Close();
                        readParams(s, postParams);
                    }
                }
            }
        }

        /// <summary>
        /// Any line starting with "cookie:", in any case, is replaced whole. Elsewhere, each "pwd="
        /// or "pwd%3d" keeps its prefix while the value, up to the next '&amp;' or space, becomes
        /// "***". For example, "GET /authent?user=a&amp;pwd=x HTTP/1.1" is logged with "pwd=***".
        /// </summary>
        private static String maskSecrets(String line)
        {
            if (line.StartsWith("cookie:", StringComparison.OrdinalIgnoreCase))
                return "Cookie: ***";
            return Regex.Replace(line, "(?i)(pwd(=|%3d))[^& ]*", "$1***");
        }


        /// <summary>
        /// An empty query string gives one key "" with a null value. A pair with two '=' signs
        /// throws. A repeated name makes Add throw.
        /// </summary>
        protected static void readParams(String queryString, Dictionary<String, String> parameters)
        {
            String[] getParam = queryString.Split('&');
            foreach (String s in getParam)
            {
                String[] ck = s.Split('=');
                if (ck.Length == 1)
                    parameters.Add(UrlDecode(ck[0]), null);
                else if (ck.Length == 2)
                    parameters.Add(UrlDecode(ck[0]), UrlDecode(ck[1]));
                else
                    throw new Exception("Invalid query string");
            }
        }

        /// <summary>
        /// Decodes '+' as a space and %XX sequences. A '%' without two hex digits after it
        /// throws. Each escape becomes one char, so "%41" gives "A", and multi-byte UTF-8 sequences
        /// are not combined into a single character.
        /// </summary>
        public static String UrlDecode(String url)
        {
            // '+' is replaced before escapes are decoded, so "%2B" ends up as '+', not a space.
            // Each search restarts just after the decoded character, so "%2541" gives "%41" and is
            // not decoded a second time.
            StringBuilder newurl = new StringBuilder(url.Replace('+', ' '), 1024);
            int pos = -1;
            while ((pos = newurl.ToString().IndexOf("%", pos + 1)) != -1)
            {
                if (newurl.Length > pos + 2 && Uri.IsHexDigit(newurl[pos + 1]) && Uri.IsHexDigit(newurl[pos + 2]))
                {
                    // Computes 16 times the high hex digit plus the low one, e.g. "%4a" gives
                    // 0x4A, which is 'J'.
                    char c = (char)((0x10 * Uri.FromHex(newurl[pos + 1])) + Uri.FromHex(newurl[pos + 2]));
                    newurl.Remove(pos+1, 2);
                    newurl[pos] = c;
                }
                else
                    throw new InvalidUrlException("Malformed URL");
            }
            return newurl.ToString();
        }

        public enum AuthentStateType
        {
            NOT_TRIED,
            SUCCESSFULL,
            SUCCESSFULL_ADMIN,
            FAILED,
            EXPIRED
        };


        // To ensure backward compatibility
        public class CAllParams
        {

            private Dictionary<String, String> postColl;
            private Dictionary<String, String> getColl;


            public CAllParams(Dictionary<String, String> postColl, Dictionary<String, String> getColl)
            {
                this.postColl = postColl;
                this.getColl = getColl;
            }
            /// <summary>
            /// A POST value wins over a GET value of the same name. The indexer returns null when
            /// neither table has the name, and also when the name was present without '='.
            /// </summary>
            public String this[String s]
            {
                get
                {
                    if (postColl.ContainsKey(s))
                        return postColl[s];
                    if (getColl.ContainsKey(s))
                        return getColl[s];
                    return null;
                }
            }
        }
    }

}
