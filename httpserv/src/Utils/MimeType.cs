/*
 * Maps file extensions to a MIME type and an icon image name through one static table, built when
 * the type is first used. Lookups ignore leading dots and letter case. An unknown extension gets
 * "application/octet-stream" or "document.png", and a null extension gets "text/html" or
 * "document.png".
 */
using System;
using System.Collections.Generic;

namespace httpserv.Utils
{
    /// <summary>
    /// One table entry: the MIME type sent for an extension and the name of the icon image shown
    /// for it.
    /// </summary>
    public class TypeInfo
    {
        private string mimeType;
        private string icon;

        public string MimeType
        {
            get { return mimeType; }
        }

        public string Icon
        {
            get { return icon; }
        }

        public TypeInfo(string mimeType, string icon)
        {
            this.mimeType = mimeType;
            this.icon = icon;
        }
    }

    public class FileTypes
    {
        /// <summary>
        /// Keyed by lowercase extension without a dot. It is written only by the static constructor
        /// and read by the two lookups.
        /// </summary>
        static SortedList<string, TypeInfo> slTypes;

        static FileTypes() { 
            // Add throws on a repeated key, so a duplicate extension here would stop the type from
            // initialising.
            slTypes = new SortedList<string, TypeInfo>(40);
            slTypes.Add("html", new TypeInfo("text/html", "document.png"));
            slTypes.Add("htm", new TypeInfo("text/html", "document.png"));
            slTypes.Add("xml", new TypeInfo("text/xml", "document.png"));
            slTypes.Add("txt", new TypeInfo("text/plain", "document.png"));
            slTypes.Add("css", new TypeInfo("text/css", "document.png"));
            slTypes.Add("bmp", new TypeInfo("image/bitmap", "picture.png"));
            slTypes.Add("png", new TypeInfo("image/png", "picture.png"));
            slTypes.Add("gif", new TypeInfo("image/gif", "picture.png"));
            slTypes.Add("jpg", new TypeInfo("image/jpeg", "picture.png"));
            slTypes.Add("jpeg", new TypeInfo("image/jpeg", "picture.png"));
            slTypes.Add("tiff", new TypeInfo("image/tiff", "picture.png"));
            slTypes.Add("tif", new TypeInfo("image/tiff", "picture.png"));
            slTypes.Add("js", new TypeInfo("application/javascript", "document.png"));
            slTypes.Add("exe", new TypeInfo("application/octet-stream", "app.png"));
            slTypes.Add("rar", new TypeInfo("application/octet-stream", "zip.png"));
            slTypes.Add("zip", new TypeInfo("application/zip", "zip.png"));
            slTypes.Add("rtf", new TypeInfo("text/rtf", "document.png"));
            slTypes.Add("pdf", new TypeInfo("application/pdf", "document.png"));
            slTypes.Add("ogg", new TypeInfo("application/ogg", "audio.png"));
            slTypes.Add("avi", new TypeInfo("video/x-msvideo", "video.png"));
            slTypes.Add("mpg", new TypeInfo("video/mpeg", "video.png"));
            slTypes.Add("mp4", new TypeInfo("video/mp4", "video.png"));
            slTypes.Add("asf", new TypeInfo("video/x-ms-asf", "audio.png"));
            slTypes.Add("asx", new TypeInfo("video/x-ms-asx", "audio.png"));
            slTypes.Add("wmv", new TypeInfo("video/x-ms-wmv", "video.png"));
            slTypes.Add("wma", new TypeInfo("audio/x-ms-wma", "audio.png"));
            slTypes.Add("wav", new TypeInfo("audio/x-wav", "audio.png"));
            slTypes.Add("mp3", new TypeInfo("audio/mpeg", "audio.png"));
            slTypes.Add("mov", new TypeInfo("video/quicktime", "video.png"));
            slTypes.Add("flv", new TypeInfo("video/flv", "video.png"));
            slTypes.Add("swf", new TypeInfo("application/x-shockwave-flash", "document.png"));
            slTypes.Add("aac", new TypeInfo("audio/aac", "audio.png"));
            slTypes.Add("mid", new TypeInfo("audio/mid", "audio.png"));
            slTypes.Add("manifest", new TypeInfo("application/manifest", "document.png"));
            slTypes.Add("xaml", new TypeInfo("application/xaml+xml", "document.png"));
            slTypes.Add("application", new TypeInfo("application/x-ms-application", "document.png"));
            slTypes.Add("xbap", new TypeInfo("application/x-ms-xbap", "document.png"));
            slTypes.Add("deploy", new TypeInfo("application/octet-stream", "document.png"));
            slTypes.Add("xps", new TypeInfo("application/vnd.ms-xpsdocument", "document.png"));
            
        }

        /// <summary>
        /// For example, ".JPG" becomes "jpg" and gives "image/jpeg", while ".tar" is not listed and
        /// gives "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string ext)
        {
            if (ext == null)
                return "text/html";

            // TrimStart removes every leading dot, so "..png" also finds "png"; an empty extension
            // finds nothing.
            ext = ext.TrimStart('.').ToLower();

            string mimeType = "application/octet-stream";
            if (slTypes.ContainsKey(ext))
                mimeType = slTypes[ext].MimeType;

            return mimeType;
        }

        /// <summary>
        /// Uses the same normalisation as GetMimeType; ".mp3" gives "audio.png".
        /// </summary>
        public static string GetIcon(string ext)
        {
            if (ext == null)
                return "document.png";

            ext = ext.TrimStart('.').ToLower();

            string icon = "document.png";
            if (slTypes.ContainsKey(ext))
                icon = slTypes[ext].Icon;

            return icon;
        }
    }

}
