/*
 * Builds an XML document in memory and sends it as the response body. The root folder element
 * carries the requested path and holds one folder element per sub-folder, then one file element
 * per file with its length in bytes, each group sorted by full path.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

using httpserv;
using httpserv.Responses;

namespace FileSystemService
{
    /// <summary>
    /// Sends a folder's sub-folders and files, each file with its size, as XML. The top level
    /// (empty folder) gives an empty listing.
    /// </summary>
    public class XmlListingResponse : Response
    {
        string sFolder;
        string sRequestedPath;

        public XmlListingResponse(HttpRequest request, string sFolder, string sRequestedPath)
            : base(request)
        {
            this.sFolder = sFolder;
            this.sRequestedPath = sRequestedPath;
        }

        public override bool Send()
        {
            MemoryStream ms = new MemoryStream();
            // UTF8Encoding(false) leaves out the byte-order mark.
            XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding(false));
            xw.WriteStartDocument();
            xw.WriteStartElement("folder");
            xw.WriteAttributeString("path", sRequestedPath);

            // An empty sFolder skips every directory read, so the root element gets no children;
            // this is the top-level listing.
            if (sFolder != "")
            {
                string[] folders = Directory.GetDirectories(sFolder);
                Array.Sort(folders);
                foreach (string folder in folders)
                {
                    xw.WriteStartElement("folder");
                    xw.WriteAttributeString("name", Path.GetFileName(folder));
                    xw.WriteEndElement();
                }

                string[] files = Directory.GetFiles(sFolder);
                Array.Sort(files);
                foreach (string file in files)
                {
                    xw.WriteStartElement("file");
                    xw.WriteAttributeString("name", Path.GetFileName(file));
                    xw.WriteAttributeString("size", new FileInfo(file).Length.ToString());
                    xw.WriteEndElement();
                }
            }

            xw.WriteEndElement();
            xw.WriteEndDocument();
            // Flush pushes the writer's buffered output into ms before its bytes are taken;
            // without it the body could be cut short.
            xw.Flush();

            sMime = "text/xml; charset=utf-8";
            response = ms.ToArray();
            return SendResponseHeaders();
        }
    }
}
