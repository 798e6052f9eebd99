/*
 * Runs the server from the console. Log lines are printed, clients' addresses are accepted or
 * refused by a y/n answer typed at the console, and Ctrl+C calls Stop, after which Main returns
 * once the server's loop thread has ended.
 */
using System;

namespace httpserv
{
    class Program
    {
        static object questionLock = new object();

        static void Main(string[] args)
        {
            HttpServer server = new HttpServer();
            server.logChanged += new HttpServer.dlgLogChanged(Console.WriteLine);
            server.IpAuth += new HttpServer.dlgIpAuth(AskIpAuth);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling the key press keeps the process alive, so Stop can run and the Join
                // below returns normally.
                e.Cancel = true;
                server.Stop();
            };
            server.Start();
            server.tLoop.Join();
        }

        /// <summary>
        /// Asks on the console whether connections from ip are accepted, one question at a time.
        /// </summary>
        static bool AskIpAuth(string ip)
        {
            lock (questionLock)
            {
                Console.Write("Accept connections from " + ip + "? (y/n) ");
                string answer = Console.ReadLine();
                return answer != null && answer.Trim().ToLower() == "y";
            }
        }
    }
}
