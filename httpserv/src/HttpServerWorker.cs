using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;

using httpserv.Services;

namespace httpserv
{
    /// <summary>
    /// Exception raised when the path specified is not valid. (e.g. transmit the content of a file out of the scope of the web server)
    /// </summary>
    public class PathException : Exception
    {
        public PathException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Exception raised when the url is not valid (e.g. does not start by a '/')
    /// </summary>
    public class InvalidUrlException : Exception
    {
        public InvalidUrlException(string msg) : base(msg) { }
    }

    /// <summary>
    /// This class is the heart of the HTTP Server.
    /// The HTTP server will run a thread for each incomming request. This way, he will be able to handle many requests at time.
    /// </summary>
    class HttpServerWorker
    {
        /// <summary>
        /// The time the connection can remain opened during the receive phase.
        /// </summary>
        static int RECEIVE_TIMEOUT = 5000;
        /// <summary>
        /// Shared by all workers and incremented without a lock, so two workers created at the same
        /// time may get the same id; the id is only used in log text.
        /// </summary>
        static int threadNb = 0;

        HttpServer ServerInstance;
        TcpClient cltSocket;

        NetworkStream strmClient;
        int threadId = threadNb++;

        /// <summary>
        /// Creates a new worker thread.
        /// </summary>
        /// <param name="parent">The instance of the http server.</param>
        /// <param name="cltSocket">The communication socket.</param>
        public HttpServerWorker(HttpServer parent, TcpClient cltSocket)
        {
            this.cltSocket = cltSocket;
            ServerInstance = parent;
        }

        /// <summary>
        /// Watchdog state for one receive phase. The timer callback and the receiving thread share
        /// it, and the flag is its only means of communication.
        /// </summary>
        class PendingTimeOut
        {
            public bool reportedAsActive;
            public Thread t;

            public PendingTimeOut(Thread t)
            {
                this.t = t;
                reportedAsActive = false;
            }

            public void ReportAsActive()
            {
                reportedAsActive = true;
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool thread once per timer period. If no byte came in since the
        /// previous tick it aborts the receiving thread and closes the socket. Otherwise it clears
        /// the flag and waits for the next tick.
        /// </summary>
        public void TimerTimeOut(object o)
        {
            PendingTimeOut to = (PendingTimeOut)o;
            if (!to.reportedAsActive)
            {
                // Aborting the worker thread throws ThreadAbortException inside run(), so run's
                // finally block still closes the connection. closeConnection holds a lock and
                // checks for null, so the second close does nothing.
                to.t.Abort();
                if (cltSocket != null)
                {
                    closeConnection();
                    ServerInstance.WriteToEventLog(-1, "Connection closed (TIMEOUT)");
                }
            }
            else
                to.reportedAsActive = false;
        }

        /// <summary>
        /// Starts processing a request. The behavior of this method depends whether the keep-alive state is set or not.
        /// With keep-alive state set, a loop will listen to the connection so it can process new request until "Connection: close" is found in the requests.
        /// </summary>
        public void run()
        {
            // Each call handles one client connection from start to end, serving several requests
            // when keep-alive holds.
            ServerInstance.WriteToEventLog(110, "Processing request (thread #" + threadId + ")");

            String ip = httpserv.Utils.ClientIP.getClientIP(cltSocket);

            // Connections from addresses the server rejects are closed before anything is read or
            // logged as a request.
            if (!ServerInstance.isAuthorizedIp(ip))
            {
                cltSocket.Close();
                return;
            }

            strmClient = cltSocket.GetStream();

            HttpRequest req = null;
            Service currentService = null;
            System.Threading.Timer timeout = null;

            try
            {

                // Each iteration reads one request header byte by byte into req.ms until the blank
                // line that ends it.
                do
                {
                    req = new HttpRequest(ServerInstance, cltSocket);
                    req.threadId = threadId;
                    int b;
                    int nbRC = 0; //nb Ret Ch.
                    PendingTimeOut pto = new PendingTimeOut(Thread.CurrentThread);
                    // Ticks every RECEIVE_TIMEOUT ms: a connection that sent nothing since the previous
                    // tick is aborted, one that is still sending goes on.
                    timeout = new System.Threading.Timer(this.TimerTimeOut, pto, HttpServerWorker.RECEIVE_TIMEOUT, HttpServerWorker.RECEIVE_TIMEOUT);
                    // nbRC counts consecutive bytes of the sequence CR LF CR LF. Even counts
                    // expect '\r' and odd counts expect '\n', and any other byte resets the count
                    // to 0. Reaching 4 means the header ended. The body is not read here;
                    // HttpRequest.Process reads it.
                    while (nbRC != 4)
                    {
                        b = strmClient.ReadByte();
                        if (b == -1)
                            throw new Exception("End of stream reached");
                        pto.ReportAsActive();
                        if (nbRC % 2 == 0)
                        {
                            if (b == '\r')
                                nbRC++;
                            else
                                nbRC = 0;
                        }
                        else
                        {
                            if (b == '\n')
                                nbRC++;
                            else
                                nbRC = 0;
                        }
                        req.ms.WriteByte((byte)b);
                    }
                    // Dispose and reset the timeout timer
                    timeout.Change(Timeout.Infinite, Timeout.Infinite);
                    timeout.Dispose();

                    req.Process();
                    currentService = Service.getService(req);
                    // processing request
                    currentService.Exec();

                    ServerInstance.WriteToEventLog(111, "Request processed");

                } while (req.KeepAlive && !currentService.response.mustCloseConnection);
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception e)
            {
                ServerInstance.WriteToEventLog(-1, e.Message);
            }
            finally
            {
                // a header phase that ended in an exception leaves its timer running
                if (timeout != null)
                    timeout.Dispose();
                closeConnection();
                ServerInstance.WriteToEventLog(-1, "Connection closed (CLOSE)");
            }
        }


        /// <summary>
        /// Called from both the worker thread and the timer thread. The lock together with the
        /// nulling makes a second call do nothing.
        /// </summary>
        private void closeConnection()
        {
            lock (this)
            {
                if (strmClient != null)
                {
                    strmClient.Close();
                    strmClient = null;
                    if (cltSocket != null)
                    {
                        cltSocket.Close();
                        cltSocket = null;
                    }
                }
            }
        }

    }
}
