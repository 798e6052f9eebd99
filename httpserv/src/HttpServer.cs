/*
 * Loads a port (default 8081) and named service assemblies from res/config.xml when constructed,
 * then serves TCP connections. Start runs an accept loop on a background thread, and each accepted
 * client goes to an HttpServerWorker on a thread of its own. Workers share this instance, and
 * through it the users, sessions, loaded services and the list of approved client addresses.
 * isAuthorizedIp checks that list first, asks the IpAuth handler only about addresses not yet
 * approved, and caches a yes. WriteLog passes one tab-separated line per request to logChanged
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.IO;
using System.Reflection;
using httpserv.Utils;

namespace httpserv
{
    public class HttpServer
    {
        #region public events
        /// <summary>
        /// isAuthorizedIp calls this for an address not yet in authorizedIPs. Returning true adds
        /// the address to the list, so the handler is asked only once about each approved address.
        /// </summary>
        public delegate bool dlgIpAuth(string ip);
        public event dlgIpAuth IpAuth;

        /// <summary>
        /// Receives the lines built by WriteLog.
        /// </summary>
        public delegate void dlgLogChanged(string s);
        public event dlgLogChanged logChanged;

        #endregion

        #region Members

        public static int batteryLevel = -1;

        private ushort port;                   //port
        private TcpListener lstnSocket;        //listener
        private bool bRunning;

        /// <summary>
        /// Set by Start; runs run, the accept loop.
        /// </summary>
        public Thread tLoop;
        public Users users;
        public Sessions sessions;
        /// <summary>
        /// Addresses already approved. Worker threads read and add to it under a lock on the list
        /// itself, so other code that touches it should take the same lock.
        /// </summary>
        public List<string> authorizedIPs;

        /// <summary>
        /// Maps each alias to its assembly. Two aliases that name the same dll file share one
        /// Assembly object rather than loading it twice.
        /// </summary>
        private Dictionary<string, Assembly> slservices = new Dictionary<string, Assembly>(10);

        #endregion

        #region Properties

        public ushort Port
        {
            get { return port; }
        }

        public Dictionary<string, Assembly> slServices
        {
            get { return slservices; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// ReadSettings runs before Users and Sessions are built, so the port and services are
        /// already set when they receive this server.
        /// </summary>
        public HttpServer()
        {

            ReadSettings();
            users = new Users(this);
            sessions = new Sessions(this);
            authorizedIPs = new List<string>();
        }
        
        #endregion

        #region Read server settings


        private void ReadSettings()
        {
            // Defaults
            port = 8081;

            // Load settings 
            string sExeFolder = Util.AppPath.getAppPath();
            XmlTextReader xmlSettings = new XmlTextReader(sExeFolder + "/res/config.xml");
            // With no resolver, the reader fetches no external DTDs or entities that the file
            // references.
            xmlSettings.XmlResolver = null;

            while (xmlSettings.Read())
            {
                if (xmlSettings.NodeType == XmlNodeType.Element)
                {
                    switch (xmlSettings.Name)
                    {
                        case "port":
                            // An unchecked cast keeps only the low 16 bits, so 70000 would become
                            // port 4464.
                            port = (ushort)xmlSettings.ReadElementContentAsInt();
                            break;
                        case "service":
                            // A service element is used only when it has exactly two attributes,
                            // alias and dll; all other service elements are skipped.
                            if (xmlSettings.AttributeCount == 2)
                            {
                                string alias = null;
                                string dll = null;

                                xmlSettings.MoveToFirstAttribute();
                                do
                                {
                                    if (xmlSettings.Name == "alias")
                                        alias = xmlSettings.ReadContentAsString();
                                    else if (xmlSettings.Name == "dll")
                                        dll = xmlSettings.ReadContentAsString();

                                    // Both values are set only after the second attribute is read,
                                    // so each element registers once. A repeated alias makes
                                    // Dictionary.Add throw.
                                    if (alias != null && dll != null)
                                    {
                                        Assembly assembly = null;

                                        // Matches on the file name of an already loaded assembly,
                                        // ignoring case and directory. For example, a second alias
                                        // for "Svc.dll" reuses the assembly loaded for the first.
                                        foreach (KeyValuePair<string, Assembly> kvp in slservices)
                                        {
                                            string fileloaded = System.IO.Path.GetFileName(kvp.Value.GetName().CodeBase).ToLower();
                                            if (fileloaded == dll.ToLower())
                                                assembly = kvp.Value;
                                        }

                                        if (assembly == null)
                                            assembly = Assembly.LoadFrom(dll);

                                        slServices.Add(alias, assembly);
                                    }
                                }
                                while (xmlSettings.MoveToNextAttribute());
                            }

                            break;
                    }
                }
            }

            xmlSettings.Close();
        }

        #endregion

        #region Trace
        public void WriteToEventLog(int code, string message, bool important = false)
        {
        }

        public void WriteLog(int httpcode, string method, string requestedPath, string useragent, string ip)
        {
            // Example line: 200, GET, /index.html, the user agent and the client IP, separated by
            // tabs.
            logChanged(httpcode + "\t" + method + "\t" + requestedPath + "\t" + useragent + "\t" + ip);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw a SocketException, which
        /// ends run through its catch. Clearing bRunning first means the loop condition also fails.
        /// </summary>
        public void Stop()
        {
            bRunning = false;
            lstnSocket.Stop();
            WriteToEventLog(2, "Stopping server", true);
               
        }

        public void Start()
        {
            tLoop = new Thread(new ThreadStart(run));
            // A background thread does not keep the process alive once the foreground threads have
            // ended.
            tLoop.IsBackground = true;
            tLoop.Start();
        }

        public bool isAuthorizedIp(string ip)
        {
            // worker threads share the list; the question itself is asked outside the lock
            lock (authorizedIPs)
            {
                if (authorizedIPs.Contains(ip))
                    return true;
            }
            // A true answer is cached and a false one is not, so a refused address is asked about
            // again on its next call.
            if (IpAuth(ip))
            {
                lock (authorizedIPs)
                    authorizedIPs.Add(ip);
                return true;
            }
            return false;
        }

        #endregion

        void run()
        {
            WriteToEventLog(1, "Server started", true);
            try
            {
                // Binds to all local interfaces on the configured port.
                lstnSocket = new TcpListener(IPAddress.Any, port);
                lstnSocket.Start();
                bRunning = true;

                while (bRunning)
                {
                    WriteToEventLog(100, "Awaiting connection", false);
                    // Blocks until a client connects.
                    TcpClient client = lstnSocket.AcceptTcpClient();
                    String sip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    WriteToEventLog(101, "Connected with " + sip, false);

                    HttpServerWorker worker = new HttpServerWorker(this, client);
                    // Each connection gets a new foreground thread that is not tracked here, so
                    // Stop neither waits for nor ends requests already in progress.
                    Thread thread = new Thread(new ThreadStart(worker.run));
                    thread.Start();
                }

                lstnSocket.Stop();
                WriteToEventLog(3, "Server stopped", true);
            }
            catch (SocketException)
            {
                WriteToEventLog(0, "Port " + port + " inaccessible", true);
            }
        }
    }
}
