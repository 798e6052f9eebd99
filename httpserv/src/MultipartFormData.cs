/*
 * Parses a multipart/form-data body straight from the connection's NetworkStream into Part
 * objects. Header lines are read byte by byte up to each CRLF. A boundary line starts a Part,
 * Content-Disposition sets its name and file name, and the blank line after the headers switches
 * to reading content in chunks of up to 32768 bytes, scanned for CRLF, "--" and the boundary.
 * Bytes before that separator go to the Part. The separator and everything after it are pushed
 * back through Rewind, so the next ReadByte or Read returns them before reading the socket again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace httpserv
{
    /// <summary>
    /// One form field. Once closed, value holds its text, or the full path of the saved file if the
    /// part became a file.
    /// </summary>
    public class Part
    {
        public string name;
        public string value;
        private bool isFile;
        /// <summary>
        /// Content up to 16384 bytes stays in memory; anything past that is written to disk.
        /// </summary>
        private static readonly int MAX_MEMORY_LENGTH = 16 * 1024; //16 KB

        public string originalFileName;
        public string folder;
        private MemoryStream ms;

        private FileStream fs;

        public bool closed;

        /// <summary>
        /// Only a change from false to true creates the file; any other assignment just stores the
        /// flag.
        /// </summary>
        public bool IsFile
        {
            get { return isFile; }
            set
            {
                if (isFile != value)
                {
                    if (value)
                    {
                        createFile();
                    }

                }

                isFile = value;
            }
        }

        public Part(string folder)
        {
            isFile = false;
            ms = new MemoryStream(MAX_MEMORY_LENGTH);
            // Normalised to backslashes with no trailing one, e.g. "C:/data/" becomes "C:\data",
            // so that createFile can append its own separator.
            this.folder = folder.Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// The chunk is written before the size check, so the chunk that crosses the limit is part
        /// of the copy to disk. For example, 10000 then 8000 bytes leaves 18000 in memory, more
        /// than 16384, so the file is created and all 18000 bytes are moved into it.
        /// </summary>
        public void addData(byte[] buffer, int start, int length)
        {
            if (!isFile)
            {
                ms.Write(buffer, start, length);
            }
            else
                fs.Write(buffer, start, length);

          

            if ( !isFile && ms.Length > MAX_MEMORY_LENGTH)
            {
                isFile = true;
                createFile();

                byte[] fullbuffer = ms.ToArray();
                fs.Write(fullbuffer, 0, fullbuffer.Length);

                ms.SetLength(0);
                // Dropping the memory stream is safe here because isFile is now true, so every
                // later write and close goes to fs.
                ms = null;
            }
        }

        /// <summary>
        /// Call once all content has been added. A file part only has its stream closed, since
        /// value already holds the path; an in-memory part decodes its bytes as UTF-8 into value.
        /// The parser reads closed to tell header lines from data.
        /// </summary>
        public void close()
        {
            if (isFile)
            {
                fs.Close();
            }
            else
            {
                byte[] fullbuffer = ms.ToArray();
                value = Encoding.UTF8.GetString(fullbuffer, 0, fullbuffer.Length);
            }

            if (ms != null)
            {
                ms = null;
            }
            closed = true;
        }

        void createFile()
        {
            string nupath = folder + "\\Uploaded files\\";

            DirectoryInfo dirinfo = new DirectoryInfo(nupath);
            if(!dirinfo.Exists)
            {
                dirinfo.Create();
            }

            // a text field too large for memory is stored under the field's name
            FileInfo info = new FileInfo(String.IsNullOrEmpty(originalFileName) ? name : originalFileName);
            // FileInfo.Name keeps only the last path component, so a client file name "C:\x\a.txt"
            // is saved as "a.txt". File.Create overwrites any file already there with that name.
            value = nupath + info.Name;

            fs = File.Create(value);
        }

    }

    public class MultipartFormData
    {
        private const int receiveBuffersSize = 32768;
        
        private HttpRequest request;
        private string folder;
        private Dictionary<string, Part> parts = new Dictionary<string, Part>();
        /// <summary>
        /// Holds bytes pushed back by Rewind. A pushback is never larger than one chunk, so it
        /// always fits.
        /// </summary>
        byte[] cache = new byte[receiveBuffersSize + 1];        //1 service + 32768 data
        
        /// <summary>
        /// msPosWriten is the index of the last pushed-back byte, or -1 when nothing is pending;
        /// currentPos is the next cache byte to hand out.
        /// </summary>
        private int msPosWriten = -1;
        private int currentPos = -1;

        /// <summary>
        /// Counts body bytes consumed so far. Rewind subtracts what it pushes back, so reread bytes
        /// are not counted twice.
        /// </summary>
        int index = 0;

        public MultipartFormData(HttpRequest request, string folder)
        {
            this.request = request;
            this.folder = folder;
        }

        /// <summary>
        /// Pending cache bytes are returned before any byte is read from the socket.
        /// </summary>
        public byte ReadByte(NetworkStream ns)
        {
            byte b = 0;
            if (msPosWriten == -1)
            {
                b = (byte)ns.ReadByte();
            }
            else
            {
                b = cache[currentPos++];
                // Once the last pending byte has been handed out, the cache is marked empty.
                if (currentPos - 1 == msPosWriten)
                {
                    msPosWriten = -1;
                }
            }

            index++;
            return b;
        }


        /// <summary>
        /// Keeps reading until exactly size bytes are in b. A read that returns 0 bytes means the
        /// peer closed first, and an exception is thrown.
        /// </summary>
        public static void readBytesBlocking(NetworkStream ns, byte[] b, int offset, int size)
        {
            int total = 0;

            while (total != size)
            {
                IAsyncResult ar = ns.BeginRead(b, offset + total, size - total, null, null);
                ar.AsyncWaitHandle.WaitOne();
                int d = ns.EndRead(ar);
                total += d;

                if (d == 0)
                    throw new Exception("size exception");
            }
        }
        
        /// <summary>
        /// Takes pending cache bytes first and the rest from the socket. With bytes 0..9 pending,
        /// currentPos 4 and count 20, current becomes 6 and rest 14, and the cache is emptied. When
        /// count fits well inside the pending bytes, everything comes from the cache and it stays
        /// active.
        /// </summary>
        public void Read(NetworkStream ns, byte[] b, int count)
        {
            if (msPosWriten == -1)
            {
                readBytesBlocking(ns, b, 0, count);
            }
            else
            {
                int current = count;
                int rest = 0;

                if (currentPos + count >= msPosWriten)
                {
                    current = msPosWriten - currentPos + 1;
                    rest = count - current;
                    msPosWriten = -1;
                }

                

                for (int i = 0; i < current; i++)
                {
                    b[i] = cache[currentPos++];
                }

                if (rest > 0)
                {
                    readBytesBlocking(ns, b, current, rest);
                }
            }

            index += count;
        }

        /// <summary>
        /// Requires an empty cache and throws otherwise. Copies count bytes from buffer at offset
        /// to the start of cache so they are read next; for example, count 48 sets msPosWriten to
        /// 47 and currentPos to 0.
        /// </summary>
        public void Rewind(byte[] buffer, int offset, int count)
        {
            if (msPosWriten != -1)
            {
                throw new Exception("");
            }

            currentPos = 0;

            while (currentPos < count)
            {
                cache[currentPos] = buffer[offset + currentPos];
                currentPos++;
            }

            msPosWriten = currentPos = currentPos - 1;
            currentPos = 0;

            index -= count;
        }

        /// <summary>
        /// type is the Content-Type value and len is the body length. Returns false unless type is
        /// multipart/form-data with a boundary parameter, returns true once the closing boundary
        /// line is read, and throws if the body ends before that. Each field is stored in parts
        /// under its name.
        /// </summary>
        public bool ReadMultipartBody(string type, int len, NetworkStream ns)
        {
            bool finish = false;


            // Exactly two ';' pieces are required. "multipart/form-data; boundary=abc" is
            // accepted, but any further parameter after the boundary makes the method return
            // false.
            string[] contentTypeParams = type.Split(';');
            if (contentTypeParams.Length == 2 && contentTypeParams[0].ToLower().Trim() == "multipart/form-data")
            {
                string[] boundaryParam = contentTypeParams[1].Split('=');
                if (boundaryParam.Length == 2 && boundaryParam[0].ToLower().Trim() == "boundary")
                {
                    // The boundary is used exactly as written after '=', with no trimming and no
                    // quote removal.
                    string boundary = boundaryParam[1];
                    // The CRLF before the next boundary line belongs to the delimiter, so it is
                    // never added to a part's data.
                    byte[] endOfFormDataSeperator = Encoding.ASCII.GetBytes("\r\n--" + boundary);

                    Part part = null;

                    StringBuilder sb = new StringBuilder(1024);
                    while (index < len)
                    {
                        //reinitialisation pour une nouvelle lecture
                        sb.Length = 0;

                        // Reads one line through CRLF. A lone '\n' does not end the line, and both
                        // line-end characters stay in sb.
                        bool prec_r = false;
                        bool b_continue = true;
                        while (index < len && b_continue)
                        {
                            char c = (char)ReadByte(ns);
                            if (c == '\r')
                            {
                                prec_r = true;
                            }
                            else if (c == '\n')
                            {
                                if (prec_r)
                                {
                                    b_continue = false;
                                }
                            }

                            sb.Append(c);
                        }

                        // This check runs only after another line has been read, so the line
                        // ending after the closing boundary is consumed before parsing stops.
                        if (finish)
                            break;

                        string str = sb.ToString(0, sb.Length - 2);

                        // A non-empty line is a boundary or a header. An empty line starts the
                        // current part's content, unless that part is already closed: then it is
                        // the CRLF pushed back by Rewind ahead of the next boundary, and it is
                        // skipped here.
                        if (str != "" || (str == "" && part.closed) )
                        {
                            Console.WriteLine(str);
                            if (str == "--" + boundary)
                            {
                                part = new Part(folder);
                            }
                            else if (str == "--" + boundary + "--")
                            {

                                Console.WriteLine("End of multipart");

                                finish = true;
                            }
                            else
                            {
                                string[] header = new string[2];

                                // The line is split at the first colon only. The value keeps its
                                // leading space, which the Trim calls below remove: ' form-data;
                                // name="f"; filename="a.txt"' gives name f and originalFileName
                                // a.txt.
                                int i = str.IndexOf(':');
                                if (i != -1)
                                {
                                    header[0] = str.Substring(0, i);
                                    header[1] = str.Substring(i + 1, str.Length - i - 1);

                                    if (header[0].ToLower() == "content-disposition")
                                    {
                                        string[] dispositionParams = header[1].Split(';');
                                        if (dispositionParams[0].Trim() == "form-data")
                                        {
                                            for (int j = 1; j < dispositionParams.Length; j++)
                                            {
                                                // A parameter whose value contains '=' splits into
                                                // more than two pieces and is ignored.
                                                string[] param = dispositionParams[j].Split('=');

                                                if (param.Length == 2 && param[0].Trim() == "name")
                                                {
                                                    part.name = param[1].Trim('"');
                                                }
                                                else if (param.Length == 2 && param[0].Trim() == "filename")
                                                {
                                                    // Setting IsFile below creates the file at once
                                                    // under this name, before any content is read.
                                                    part.originalFileName = param[1].Trim('"');
                                                    // an optional file input left empty sends no file name: no file is made
                                                    part.IsFile = part.originalFileName != "";
                                                }
                                            }
                                        }
                                    }
                                    else if (header[0].ToLower() == "content-type")
                                    {
                                        
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reads content in chunks of at most 32768 bytes, or whatever remains
                            // of len, until the whole separator is matched or the body is used up.
                            int currentformdatarecognitionindex = 0;
                            while (index < len && currentformdatarecognitionindex < endOfFormDataSeperator.Length)
                            {
                                byte[] subbuf = new byte[receiveBuffersSize];
                                currentformdatarecognitionindex = 0;

                                int toRead = subbuf.Length;

                                if (toRead + index > len)
                                    toRead = len - index;

                                try
                                {
                                    this.Read(ns, subbuf, toRead);
                                }
                                catch
                                {
                                    // the body ended early: the part's file is closed all the same
                                    part.close();
                                    throw;
                                }

                                int i = 0;
                                while (i < toRead)
                                {
                                    byte c = subbuf[i++];

                                    // On a mismatch the counter resets and the same byte is tried
                                    // again as a first byte, so in "\r\r\n--" matching restarts at
                                    // the second '\r'.
                                    if (c != endOfFormDataSeperator[currentformdatarecognitionindex])
                                        currentformdatarecognitionindex = 0;

                                    if (c == endOfFormDataSeperator[currentformdatarecognitionindex])
                                    {
                                        currentformdatarecognitionindex++;
                                        if (currentformdatarecognitionindex == endOfFormDataSeperator.Length)
                                            break;
                                    }

                                }

                                // Bytes before the start of the separator go to the part. With
                                // toRead 100 and an 8-byte separator completed at i 60, 52 bytes
                                // are added and the 48 bytes from offset 52, separator included,
                                // are rewound. A partial match at the end of a chunk is also held
                                // back and read first in the next chunk, so a separator split
                                // across two reads is still found.
                                int actualPartToAdd = (i - currentformdatarecognitionindex);
                                part.addData(subbuf, 0, actualPartToAdd);

                                if (toRead != actualPartToAdd)
                                    this.Rewind(subbuf, actualPartToAdd, toRead - actualPartToAdd);
                            }

                            // Reached once the separator is matched or the body is used up;
                            // closing turns in-memory data into text.
                            part.close();
                            // fields may share a name (checkboxes, several files): the last one is kept
                            parts[part.name] = part;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }


            // The body ran out before a closing boundary line was read.
            if (!finish)
                throw new Exception("Malformed multipart request");

            return finish;

        }
    }
}
