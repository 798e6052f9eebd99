/*
 * Loads the image file, shrinks or enlarges it by one factor that fits both sides within w by h,
 * and sends the result as JPEG bytes with the headers from SendResponseHeaders.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using httpserv;
using httpserv.Responses;

namespace FileSystemService
{
    /// <summary>
    /// Sends an image scaled to fit within w x h, its proportions kept, as JPEG.
    /// </summary>
    public class ThumbnailResponse : Response
    {
        string sPath;
        int w;
        int h;

        public ThumbnailResponse(HttpRequest request, string sPath, int w, int h)
            : base(request)
        {
            this.sPath = sPath;
            this.w = w;
            this.h = h;
        }

        public override bool Send()
        {
            Image image = Image.FromFile(sPath);
            // The smaller ratio decides: 200x100 into 64x64 gives min(0.32, 0.64) = 0.32, so
            // 64x32; Math.Max keeps a very thin side from becoming 0 pixels.
            double scale = Math.Min((double)w / image.Width, (double)h / image.Height);
            Bitmap thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            image.Dispose();

            MemoryStream ms = new MemoryStream();
            thumbnail.Save(ms, ImageFormat.Jpeg);
            thumbnail.Dispose();

            sMime = "image/jpeg";
            response = ms.ToArray();
            return SendResponseHeaders();
        }
    }
}
