/*
 * Base class for responses written straight to the request's network stream. A subclass sets the
 * status, the body bytes or length, the MIME type, caching, location and cookie fields, then calls
 * SendResponseHeaders. That method writes the status line and headers, then the body bytes if any,
 * and logs the request through the server. SendData encodes strings with the system default
 * encoding. If the headers have not gone out yet, it sends them first.
 */
using System;
using System.Text;
using System.Net.Sockets;
using httpserv.Utils;

namespace httpserv.Responses
{
    public abstract class Response
    {
        public enum ResponseType
        {
            OK = 200,
            MOVED_PERMANENTLY = 301,
            MOVED_TEMPORARILY = 302,
            NOT_MODIFIED = 304,
            ACCESS_FORBIDDEN = 403,
            NOT_FOUND = 404,
            INTERNAL_SERVER_ERROR = 500,
        }

        public HttpRequest request;
        protected NetworkStream ns;
        /// <summary>
        /// When this is non-null and datalength is still -1, its length becomes the Content-Length.
        /// </summary>
        protected Byte[] response;

        protected ResponseType rt = ResponseType.OK;

        /// <summary>
        /// -1 means unknown. If it is still unknown when headers are written, the connection is
        /// marked to close, except for 304, 301 and 302.
        /// </summary>
        protected long datalength = -1;

        protected DateTime? lastmodified = null;

        protected DateTime? expires = null;

        public bool nocache = true;

        public int maxage = -1;

        private String newlocation;
        public String newLocation
        {
            get
            {
                return newlocation;
            }
            set
            {
                newlocation = value;
            }
        }

        /// <summary>
        /// Set either by a subclass or by SendResponseHeaders when no length is known. It decides
        /// whether the header says Close or Keep-Alive.
        /// </summary>
        public bool mustCloseConnection;

        private String sauthent;
        public String sAuthent
        {
            set
            {
                sauthent = value;
            }
        }

        private String smime;
        public String sMime
        {
            get
            {
                return smime;
            }
            set
            {
                smime = value;
            }
        }

        private String sdownloadfilename;
        public String sDownloadfilename
        {
            get
            {
                return sdownloadfilename;
            }
            set
            {
                sdownloadfilename = value;
            }
        }

        protected HttpServer ServerInstance;

        protected Response(HttpRequest request)
        {
            this.request = request;
            this.ns = request.networkStream;
            this.ServerInstance = request.ServerInstance;
        }

        protected void SendData( String data)
        {
            if (!headerSent)
                SendResponseHeaders();
            Byte[] buffer = Encoding.Default.GetBytes(data);
            ns.Write(buffer, 0, buffer.Length);
        }

        bool headerSent = false;
        protected bool SendResponseHeaders()
        {
            // This must be set before the first SendData below. Otherwise each SendData call would
            // see the headers as unsent and call back into this method without end.
            headerSent = true;
            // first header line
            SendData("HTTP/1.1 ");
            // NOT_FOUND and any other value not listed fall through to "404 NOT FOUND".
            switch (rt)
            {
                case ResponseType.OK:
                    SendData("200 OK");
                    break;
                case ResponseType.NOT_MODIFIED:
                    SendData("304 NOT MODIFIED");
                    break;
                case ResponseType.ACCESS_FORBIDDEN:
                    SendData("403 FORBIDDEN");
                    break;
                case ResponseType.MOVED_PERMANENTLY:
                    SendData("301 MOVED PERMANENTLY");
                    break;
                case ResponseType.MOVED_TEMPORARILY:
                    SendData("302 MOVED TEMPORARILY");
                    break;
                case ResponseType.INTERNAL_SERVER_ERROR:
                    SendData("500 INTERNAL SERVER ERROR");
                    break;
                default:
                    SendData("404 NOT FOUND");
                    break;
            }
            // giving length
            if (datalength == -1 && response != null)
                datalength = response.Length;
            // For exactly this MIME string, the three bytes written before the body are counted.
            // For example, a 100-byte body is sent with Content-Length 103.
            if (this.sMime == "text/xml; charset=utf-8")
                datalength += 3; // send "EF BB BF"+data 
            if (datalength > -1)
                SendData("\r\nContent-Length: " + datalength);
            else if (datalength == -1 &&
                rt != ResponseType.NOT_MODIFIED &&
                rt != ResponseType.MOVED_PERMANENTLY && 
                rt != ResponseType.MOVED_TEMPORARILY)
                this.mustCloseConnection = true;

            // giving content type
            if (sMime != null && rt != ResponseType.NOT_MODIFIED)
                SendData("\r\nContent-Type: " + sMime);

            // Keep-Alive or not
            if (this.mustCloseConnection)
                SendData("\r\nConnection: Close");
            else
                SendData("\r\nConnection: Keep-Alive");

            // send filename for download
            if (sdownloadfilename != null)
                SendData("\r\nContent-Disposition: attachment; filename="+sdownloadfilename);

            // new location
            if (newLocation != null)
                SendData("\r\nLocation: " + newLocation);
            // giving server name
            SendData("\r\nServer: Windows Phone Web Server/1.0");

            // date of last file modification (if file response)
            if (lastmodified.HasValue)
                SendData("\r\nLast-Modified: " + TimeStamp.Get((DateTime) lastmodified));

            // expiration date of the response
            if (expires.HasValue)
                SendData("\r\nExpires: " + TimeStamp.Get((DateTime) expires));

            // max age of the response
            if (maxage > -1)
                SendData("\r\nCache-control: max-age=" + maxage);
            // In case there is no specific caching asked
            else if (nocache)
                SendData("\r\nCache-control: no-cache");

            // marking response date ?
            SendData("\r\nDate: " + TimeStamp.Get(DateTime.UtcNow));

            // Set cookie : SID
            if (sauthent != null)
                SendData("\r\nSet-Cookie: SID=" + sauthent+"; path=/");
            
            // END OF HEADER
            SendData("\r\n\r\n");

            // An IOException while writing the body is logged and makes the method return false.
            // The request is logged in the finally block either way, with the numeric status such
            // as 200.
            try
            {
                if (response != null)
                {
                    if (this.sMime == "text/xml; charset=utf-8")
                        this.ns.Write(new Byte[]{0xEF, 0xBB, 0xBF}, 0, 3);
                    ns.Write(response, 0, response.Length);
                }
            }
            catch (System.IO.IOException e)
            {
                ServerInstance.WriteToEventLog(-10, e.Message);
                return false;
            }
            finally
            {
                ServerInstance.WriteLog(((int)rt), request.HttpMethod, request.sRequestedPath, request.SUserAgent, ClientIP.getClientIP(request.client));
            }

            return true;
        }
    
        /// <summary>
        /// Each subclass builds its content and sends it, normally through SendResponseHeaders.
        /// </summary>
        public abstract bool Send();
    }
}
