/*
 * Sends an error or redirect response. The 404, 500 and 403 HTML pages are read from res/public
 * once per process and reused, and Send picks one by the response type given to the constructor.
 * Redirects send headers only.
 */
using System;
using Util;
using System.IO;

namespace httpserv.Responses 
{
    public class ErrorResponse : Response
    {
        private static byte[] bErreur403;
        private static byte[] bErreur404;
        private static byte[] bErreur500;

        /// <summary>
        /// Every type not listed here, NOT_FOUND included, gets the 404 page.
        /// </summary>
        public override bool Send()
        {
            switch (rt)
            {
                case ResponseType.MOVED_PERMANENTLY:
                case ResponseType.MOVED_TEMPORARILY:

                    // A redirect without a target throws before anything is sent.
                    if (newLocation == null)
                        throw new Exception();

                    return SendResponseHeaders();

                case ResponseType.INTERNAL_SERVER_ERROR:
                    datalength = bErreur500.Length;
                    response = bErreur500;

                    return SendResponseHeaders();

                case ResponseType.ACCESS_FORBIDDEN:
                    datalength = bErreur403.Length;
                    response = bErreur403;

                    return SendResponseHeaders();

                default:
                    datalength = bErreur404.Length;
                    response = bErreur404;

                    return SendResponseHeaders();
            }
        }

        /// <summary>
        /// Runs once, before the type is first used. If a page is missing it throws, and every
        /// later use of the type then fails with TypeInitializationException.
        /// </summary>
        static ErrorResponse()
        {
            FileStream filestr = new FileStream(AppPath.getAppPath() + "/res/public/error404.html", FileMode.Open, FileAccess.Read, FileShare.Read);
            bErreur404 = new byte[filestr.Length];
            filestr.Read(bErreur404, 0, (int)filestr.Length);
            filestr.Close();


            filestr = new FileStream(AppPath.getAppPath() + "/res/public/error500.html", FileMode.Open, FileAccess.Read, FileShare.Read);
            bErreur500 = new byte[filestr.Length];
            filestr.Read(bErreur500, 0, (int)filestr.Length);
            filestr.Close();


            filestr = new FileStream(AppPath.getAppPath() + "/res/public/error403.html", FileMode.Open, FileAccess.Read, FileShare.Read);
            bErreur403 = new byte[filestr.Length];
            filestr.Read(bErreur403, 0, (int)filestr.Length);
            filestr.Close();
        }

        public ErrorResponse(HttpRequest request, ResponseType rt): base(request)
        {
            this.rt = rt;
        }

    }
}
