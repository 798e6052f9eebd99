/*
 * Serves a file from disk with caching headers, or sends a 304 when the caller-supplied
 * modification stamp matches the file's own. A missing file gets the 404 page and a failure before
 * headers gets the 500 page. A failure while streaming closes the connection instead, because the
 * headers have already been sent. Every failure path returns false.
 */
using System;
using System.IO;
using System.Net.Sockets;
using httpserv.Utils;

namespace httpserv.Responses 
{
    // A file requested using GET
    public class FileResponse : Response{
        string sFilePath;

        string sdateModified;

        public string sDateModified
        {
            get { return sdateModified; }
            set { sdateModified = value; }
        }
        
       public FileResponse(HttpRequest request, string sFilePath) : base(request)
        {
            this.sFilePath = sFilePath;
        }

       public override bool Send()
       {
           // Lets the client cache the file, with a one-day expiry and a max-age of 86400 seconds
           // set below.
           nocache = false;

           Response response=null;
           try
           {
               // A trailing backslash is trimmed, so a path such as "a.txt\" still names the file.
               FileInfo file = new FileInfo(sFilePath.TrimEnd('\\'));
               if (!file.Exists)
               {
                   response= new ErrorResponse(request, ResponseType.NOT_FOUND);
                   response.Send();
                   return false;
               }


               FileStream filestr = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

               int len;
               byte[] read = new byte[4096];
               long lLen = filestr.Length;

               try
               {
                   // This is exact string equality with the TimeStamp.Get format, so any other
                   // spelling of the same time does not match. The finally block still closes the
                   // stream when this branch returns.
                   if (TimeStamp.Get(file.LastWriteTime) == sdateModified)
                   {
                       rt = ResponseType.NOT_MODIFIED;
                       return SendResponseHeaders();
                   }

                   // A MIME type already set by the caller is kept; otherwise it comes from the
                   // file extension.
                   if (sMime == null)
                       sMime = FileTypes.GetMimeType(file.Extension);

                   lastmodified = file.LastWriteTime;
                   expires = DateTime.Now.AddDays(1);
                   maxage = 60 * 60 * 24;
                   datalength = lLen;

                   SendResponseHeaders();

                   // Copies 4096-byte blocks until the position reaches the length read when the
                   // file was opened.
                   while (filestr.Position != lLen)
                   {
                       len = filestr.Read(read, 0, read.Length);
                       ns.Write(read, 0, len);
                   }
               }
               catch (Exception )
               {
                   // the response is cut short: the connection is closed and the failure reported
                   mustCloseConnection = true;
                   return false;
               }
               finally
               {
                   filestr.Close();
               }
           }
           catch
           {
               response = new ErrorResponse(request, ResponseType.INTERNAL_SERVER_ERROR);
               response.Send();
               return false;
           }


           return true;
       }

    }
}
