/*
 * Builds and streams the HTML page for one folder of the device's file system as an HTTP response.
 * The constructor splits the request's logical path into a prefix and the path within it, and
 * keeps the physical folder. Send then reads the folder and chooses a view: classic table, picture
 * grid, audio list or edit table. The choice comes from the query, or else from the share of image
 * and audio files, and the page goes out piece by piece through SendData. An empty physical path
 * makes Send call displayMenu instead, which writes the device home page: special folders, media
 * folders on memory cards, free space bars and battery level. sid is read only inside Send, so the
 * value assigned before Send is the one that reaches the upload form and the delete links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using httpserv;
using httpserv.Responses;
using httpserv.Utils;

namespace FileSystemService
{
    /// <summary>
    /// Derives from Response and writes all its output through SendData; each instance is bound by
    /// its constructor to one folder path.
    /// </summary>
    public class ListingResponse : Response
    {
        /// <summary>
        /// Folder on disk whose entries are listed; the empty string stands for the device root and
        /// selects the home page from displayMenu. Entry names come from cutting this many
        /// characters off each full path, so listed names are relative to it.
        /// </summary>
        string sPhysicalPath;
        /// <summary>
        /// Part of the request path before its second slash, e.g. "/fs" for "/fs/My Device/Temp/";
        /// it is put in front of the parent-folder link.
        /// </summary>
        string sLogicalPrefixPath;
        /// <summary>
        /// Rest of the request path from the second slash on, e.g. "/My Device/Temp/"; it drives
        /// the breadcrumb, the parent link and the gallery and audio URLs.
        /// </summary>
        string sLogicalPath;
        /// <summary>
        /// Written into the markup without encoding; a null value concatenates as an empty token.
        /// </summary>
        public string sid; // the token of the upload form and the delete links

        /// <summary>
        /// Toolbar entries, added in Send only when the logical path has a parent and then written
        /// as links under the header.
        /// </summary>
        List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();

        /// <summary>
        /// Stays at classic, the first enum member, unless Send sets it from the view parameter,
        /// the folder contents or mode=edit.
        /// </summary>
        ViewTypes currentView;
        /// <summary>
        /// edit is never chosen through the view parameter, only through mode=edit.
        /// </summary>
        private enum ViewTypes {classic, pictures, music, edit};

        /// <summary>
        /// Splits the logical path at its second '/'. For "/fs/My Device/Temp/" the slashes are at
        /// 0 and 3, so the prefix becomes "/fs" and sLogicalPath becomes "/My Device/Temp/".
        /// </summary>
        public ListingResponse(HttpRequest request, string sFolder, string sLogicalPath)
            : base(request)
        {
            int index = -1;
            // Two searches, each starting after the previous hit. If the first finds nothing, the
            // second starts at 0 and finds nothing too, so index ends at -1 whenever the path
            // holds fewer than two slashes.
            for (int i = 0; i < 2; i++)
            {
                index = sLogicalPath.IndexOf('/', index + 1);
            }

            if (index == -1)
            {
                // A path like "/fs", with one slash, throws here before any field is set.
                throw new Exception();
            }

            this.sLogicalPath = sLogicalPath.Substring(index);

            sLogicalPrefixPath = sLogicalPath.Substring(0, index);

            sPhysicalPath = sFolder;
        }

        /// <summary>
        /// Writes the whole page and returns true, except on the redirect branch, which returns the
        /// redirect response's own Send result. An exception in the body becomes an error line in
        /// the page, and the finally block ends the list div and the document in every case.
        /// </summary>
        public override bool Send()
        {
            // Cleared only on the root page, where displayMenu writes and closes its own tables,
            // so the finally block adds no extra </table> there.
            bool bCloseTable = true;

            try
            {
                string[] folders = null;
                string[] files = null;

                // At the root, folders and files stay null; each later use of them sits behind
                // this same test.
                if (sPhysicalPath != "") // not root
                {
                    folders = Directory.GetDirectories(sPhysicalPath);
                    // Sorted with the default string ordering of the full paths; every path shares
                    // the same folder prefix, so the listing comes out ordered by name.
                    Array.Sort(folders);
                    files = Directory.GetFiles(sPhysicalPath);
                    Array.Sort(files);
                }

                // Let's analyse the folder : does it contain pictures, music, video, …?

                string view = request.AllParams["view"];

                // An explicit view wins over detection. An unknown value leaves currentView
                // unchanged, which for a new instance is classic.
                if (view != null)
                {
                    if (view == "pictures") currentView = ViewTypes.pictures;
                    else if (view == "music") currentView = ViewTypes.music;
                    else if (view == "classic") currentView = ViewTypes.classic;
                }
                else
                {
                    // No detection on the root page, where files is null.
                    if (sPhysicalPath != "")
                    {
                        int iAudioCount = 0;
                        int iPicturesCount = 0;

                        // n counts every file, so files of other types pull both shares down.
                        int n = files.Length;

                        for (int i = 0; i < n; i++)
                        {
                            // The extension includes its dot, or is null when the name has none.
                            string mt = FileTypes.GetMimeType(getFileExt(files[i]));

                            if (mt.StartsWith("audio/"))
                            {
                                iAudioCount++;
                            }
                            else if (mt.StartsWith("image/"))
                            {
                                iPicturesCount++;
                            }
                        }

                        // Pictures are tested before audio. With 10 files, 7 images give 7 > 6 and
                        // the pictures view, while 6 images fall through; 5 audio files then give
                        // 5 > 4 and the music view. An empty folder has n = 0, both tests compare
                        // 0 > 0, and classic is chosen.
                        if (iPicturesCount > 0.6 * n)
                        {
                            currentView = ViewTypes.pictures;
                            
                            // Internet Explorer reporting .NET CLR 3.5 or 4 in its user agent is
                            // sent to the 3D gallery instead of getting this page; other browsers
                            // keep the pictures view.
                            if ((request.SUserAgent.IndexOf(".NET CLR 3.5") != -1 || request.SUserAgent.IndexOf(".NET CLR 4") != -1) && request.SUserAgent.IndexOf("MSIE") != -1)
                            {
                                // The redirect goes out through a separate response. Returning
                                // from inside the try still runs the finally block, which writes
                                // the closing div and the document end through this response.
                                Response r = new ErrorResponse(request, httpserv.Responses.Response.ResponseType.MOVED_TEMPORARILY);
                                // Leading slashes are trimmed, so "/My Device/Pics/" gives path=My
                                // Device/Pics/; the path is not URL-encoded.
                                r.newLocation = "/3DGallery.xbap?path=" + sLogicalPath.TrimStart('/');
                                r.mustCloseConnection = true;

                                return r.Send();
                            }
                        }
                        else if (iAudioCount > 0.4 * n)
                        {
                            currentView = ViewTypes.music;
                        }
                        else
                        {
                            currentView = ViewTypes.classic;
                        }
                    }
                }

                // mode=edit overrides both the view parameter and detection. It is checked after
                // detection, so a picture folder opened in a matching Internet Explorer without a
                // view parameter is redirected before edit mode is looked at.
                if (request.AllParams["mode"] == "edit")
                {
                    currentView = ViewTypes.edit;
                }

                // Menu creation

                int pos = sLogicalPath.TrimEnd('/').LastIndexOf("/");

                // pos is the last slash once trailing slashes are cut: "/My Device/Temp/" becomes
                // "/My Device/Temp" and gives 10. The root path "/" trims to an empty string and
                // gives -1, so no toolbar is built.
                if ( pos != -1)
                {
                    // Stepping past the slash keeps it in the parent: removing from 11 leaves "/My
                    // Device/", and "/My Device/" itself yields "/", which links to "/fs/".
                    pos++;

                    // Home always points at /fs/ and does not use sLogicalPrefixPath.
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("home"), "/fs/", "/img/favorites.png", "menu"));

                    string parent = sLogicalPath.Remove(pos, sLogicalPath.Length - pos);

                    menu.Add(new HtmlPage.MenuItem(Languages.getText("parentfolder"), sLogicalPrefixPath + parent, "/img/parentfolder.png", "parentfolder"));

                    // These two script links only toggle the hidden upload and change-view panels
                    // written further down; the panels are written even when there is no menu.
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("addafile"), "javascript:showFormUpload();", "/img/addfile.png", "addafile"));

                    menu.Add(new HtmlPage.MenuItem(Languages.getText("changeview"), "javascript:showChangeView();", "/img/personalization.png", "changeview"));
                }

                // The stylesheet and script go out between the two document-start fragments, so
                // they land inside the page head.
                SendData(HtmlPage.docStart1);

                SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
                SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");

                SendData(HtmlPage.docStart2);

                // Current path

                string pathPart = null;

                // Each crumb appends one more segment, so every crumb links to its own folder
                // under /fs/.
                string currentPath = "/fs/";

                // For "/My Device/Temp/" the parts are "", "My Device", "Temp", "". The loop skips
                // the first and last entries, so the empty ends never make a crumb; a path without
                // a trailing slash leaves its last segment out of the trail.
                string[] parts = sLogicalPath.Split('/');

                string myDevice = Languages.getText("mydevice");

                for (int i = 1; i < parts.Length - 1; i++)
                {
                    if (parts[i] != "")
                    {
                        currentPath += parts[i] + "/";
                        // The first segment is always shown as the localized device name, whatever
                        // its text.
                        if (i == 1)
                        {
                            pathPart += "<a class=\"pathPart\" href=\"" + htmlEncode(currentPath) + "\">" + myDevice + "</a>/";
                        }
                        else
                        {
                            pathPart += "<a class=\"pathPart\" href=\"" + htmlEncode(currentPath) + "\">" + htmlEncode(parts[i]) + "</a>/";
                        }
                    }
                }

                // Only a path with no crumbs, such as the root "/", leaves pathPart null, and the
                // application name becomes the title.
                if (pathPart == null)
                {
                    pathPart = Languages.getText("appname");
                }

                // A folder.jpg in a music folder becomes the header image; the compare is
                // lower-cased, so FOLDER.JPG matches too.
                bool bHasFolderjpg = false;
                if (currentView == ViewTypes.music && sPhysicalPath != "")
                {
                    foreach (string file in files)
                    {
                        if (Path.GetFileName(file).ToLower() == "folder.jpg")
                        {
                            bHasFolderjpg = true;
                            break;
                        }
                    }
                }

                if (sPhysicalPath == "")
                {
                    SendData("<div class=\"header\"><h1><img src=\"/img/homeicon.png\" style=\"height:64px;\">" + pathPart + "</h1>");
                }
                else if (currentView == ViewTypes.music && bHasFolderjpg)
                {
                    // The src is relative, so the browser fetches folder.jpg from the listed
                    // folder itself.
                    SendData("<div class=\"header\"><h1><img src=\"folder.jpg\" style=\"height:64px;margin-right:5px;\">" + pathPart + "</h1>");
                }
                else
                {
                    SendData("<div class=\"header\"><h1><img src=\"/img/folderopen.png\">" + pathPart + "</h1>");
                }

                for (int i = 0; i < menu.Count; i++)
                {
                    // Menu text and image go out as given; only the url is HTML-encoded.
                    SendData("<a id=\"" + menu[i].id + "\" class=\"menuItem\" href=\"" + htmlEncode(menu[i].url) + "\"><img src=\"" + menu[i].image + "\" class=\"toolbarImg\">" + menu[i].text + "</a>");
                }

                SendData("<div id=\"divFormUpload\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                // The token is added only where the loaded upload form contains the text
                // "?mode=upload"; without it, the form goes out unchanged.
                SendData(HtmlPage.loadContent("upload").Replace("?mode=upload", "?mode=upload&amp;token=" + sid));
                SendData("</div>");

                SendData("<div id=\"divChangeView\" style=\"display:none;\" class=\"toolbuttonSelected\">");

                // Query-only relative links, so each reloads the same folder with a new view
                // parameter; the 3D gallery link builds the same URL as the automatic redirect.
                SendData("<div id=\"divChangeViewLinks\">" +
                         "<a href=\"?view=classic\" class=\"viewChoice\">" + Languages.getText("classicmode") + "</a>" +
                         " | " +
                         "<a href=\"/3DGallery.xbap?path=" + htmlEncode(sLogicalPath.TrimStart('/')) + "\" class=\"viewChoice\">" + Languages.getText("gallerymode") + " (WPF/3D) </a>" +
                         " | " +
                         "<a href=\"?view=pictures\" class=\"viewChoice\">" + Languages.getText("gallerymode") + "</a>" +
                         " | " +
                         "<a href=\"?view=music\" class=\"viewChoice\">" + Languages.getText("audiomode") + "</a>" +
                         "</div>");

                SendData("</div></div><div class=\"separator\">&nbsp;</div>");

                // Every view other than classic, edit included, uses the gallery container.
                if (currentView == ViewTypes.classic)
                {
                    SendData("<div class=\"list\">");
                }
                else
                {
                    SendData("<div class=\"listGallery\">");
                }

                // The classic table is opened here and closed in the finally block; the root page
                // is left out because displayMenu writes its own tables.
                if (currentView == ViewTypes.classic && sPhysicalPath != "")
                {
                    SendData("<table border=\"0\" width=\"100%\"><col/><col class=\"details\"/>");
                }

                // The root test comes first, so the root always shows the home page, whatever view
                // was asked for.
                if (sPhysicalPath == "")
                {
                    displayMenu(myDevice);
                    bCloseTable = false;
                }
                else if (currentView == ViewTypes.classic)
                {
                    foreach (string folder in folders)
                    {
                        // Removing the physical prefix leaves a name relative to the listed
                        // folder, so the href resolves against the current page URL. The trailing
                        // slash keeps the relative links of the next listing working.
                        string currDir = folder.Remove(0, sPhysicalPath.Length);
                        SendData("\n<tr><td><a href=\"" + htmlEncode(currDir) + "/\"><img src=\"/img/folderclosed.png\" style=\"width:16px;height:16px;\">" + htmlEncode(currDir) + "</a></td><td align=\"right\"></td></tr>");
                    }

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);
                        // Size in kilobytes, rounded up: 1500 bytes gives 1.46 and shows 2 ko; an
                        // empty file shows 0 ko.
                        SendData("\n<tr><td><a href=\"" + htmlEncode(currFile) + "\"><img src=\"/img/" + FileTypes.GetIcon(ext) + "\" style=\"width:16px;height:16px;\">" + htmlEncode(currFile) + "</a></td><td align=\"right\">" + (Math.Ceiling((new FileInfo(file).Length) / (float)1024)).ToString() + " ko</td></tr>");
                    }
                }
                else if (currentView == ViewTypes.edit)
                {
                    // Unlike classic, edit opens and closes its own table, since the finally block
                    // closes one only for classic.
                    SendData("<table border=\"0\" width=\"100%\"><col/><col class=\"details\"/>");

                    foreach (string folder in folders)
                    {
                        string currDir = folder.Remove(0, sPhysicalPath.Length);
                        string encDir = htmlEncode(currDir);
                        // Only the delete link carries sid as its token; the rename link has none.
                        SendData("\n<tr><td><a href=\"" + encDir + "/\"><img src=\"/img/folderclosed.png\" style=\"width:16px;height:16px;\">" + encDir + "</a> - <a href=\"" + encDir + "/?action=rename\">(Rename)</a> - <a href=\"" + encDir + "/?action=delete&amp;token=" + sid + "\">(Delete)</a></td><td align=\"right\"></td></tr>");
                    }

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);
                        string encFile = htmlEncode(currFile);
                        SendData("\n<tr><td><a href=\"" + encFile + "\"><img src=\"/img/" + FileTypes.GetIcon(ext) + "\" style=\"width:16px;height:16px;\">" + encFile + "</a> - <a href=\"" + encFile + "?action=rename\">(Rename)</a> - <a href=\"" + encFile + "?action=delete&amp;token=" + sid + "\">(Delete)</a></td><td align=\"right\">" + (Math.Ceiling((new FileInfo(file).Length) / (float)1024)).ToString() + " ko</td></tr>");
                    }
                    SendData("</table>");
                }
                else if (currentView == ViewTypes.pictures)
                {
                    // Folder tiles come first, then image thumbnails, then any other files as
                    // plain links.
                    showFolders(folders);

                    SendData("<br><h3>" + Languages.getText("pictures") + " :</h3>");

                    // iCount numbers images only, so each row holds five thumbnails no matter
                    // which other files lie between them. With 7 images, the row opened before
                    // image 1 closes after image 5, image 6 opens a second row, and that partial
                    // row is ended by </table>.
                    int iCount = 1;
                    bool bFirst = true;

                    SendData("<table class=\"pictureThumbnail\">");

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);

                        if (FileTypes.GetMimeType(ext).StartsWith("image/"))
                        {
                            if (bFirst)
                            {
                                SendData("\n<tr>");
                                bFirst = false;
                            }

                            // The thumbnail src is the same relative file URL with ?w=128 added;
                            // the anchor links to the file itself.
                            SendData("<td><a href=\"" + htmlEncode(currFile) + "\"><img src=\"" + htmlEncode(currFile) + "?w=128\"/></a></td>");

                            if (iCount != 1 && iCount % 5 == 0)
                            {
                                SendData("</tr>");
                                bFirst = true;
                            }

                            iCount++;
                        }
                    }

                    SendData("</table>");

                    // Second pass over the same files; the heading is written once, and only if
                    // some file is not an image.
                    bool bTitle = false;

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);

                        if (!FileTypes.GetMimeType(ext).StartsWith("image/"))
                        {
                            if (!bTitle)
                            {
                                bTitle = true;
                                SendData("<br><h3>" + Languages.getText("otherfiles") + " :</h3>");
                            }

                            SendData("<a href=\"" + htmlEncode(currFile) + "\"><img src=\"/img/" + FileTypes.GetIcon(ext) + "\" style=\"width:16px;height:16px;\">" + htmlEncode(currFile) + "</a><br>");
                           
                        }
                    }
                }
                else if (currentView == ViewTypes.music)
                {
                    bool bTitle = false;

                    // Same folder tiles as the pictures view, ahead of the audio list.
                    showFolders(folders);

                    SendData("<br><h3>" + Languages.getText("music") + " :</h3>");
                    
                    // HTML5 player

                    SendData(HtmlPage.loadContent("audioplayer"));

                    // The session id is read from the cookie first, then from the query string. It
                    // is added to each audio URL, for a player that fetches the file without the
                    // page's cookie.
                    string SID = "";

                    if (request.Cookies.ContainsKey("SID"))
                    {
                        SID = request.Cookies["SID"];
                    }
                    else if(request.GetParams.ContainsKey("SID"))
                    {
                        SID = request.GetParams["SID"];
                    }

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);

                        if (FileTypes.GetMimeType(ext).StartsWith("audio/"))
                        {
                            // The absolute URL is built from the request host and the /fs prefix,
                            // with ?SID= added even when SID is empty. It is escaped twice:
                            // jsEncode for the single-quoted script string, then htmlEncode for
                            // the href. A file named it's.mp3 becomes it\'s.mp3, then
                            // it\&#39;s.mp3 in the markup, which the browser turns back into
                            // it\'s.mp3 before the script runs.
                            SendData("<a href=\"" + htmlEncode("javascript:play('" + jsEncode("http://" + request.host + "/fs" + sLogicalPath + currFile + "?SID=" + SID) + "');") + "\"><img src=\"/img/" + FileTypes.GetIcon(ext) + "\" style=\"width:24px;height:24px;\">" + htmlEncode(currFile) + "</a><br>");
                        }
                    }

                    // Resets the heading flag before the non-audio pass.
                    bTitle = false;

                    foreach (string file in files)
                    {
                        string currFile = file.Remove(0, sPhysicalPath.Length);
                        string ext = getFileExt(currFile);

                        // Every file that is not audio, folder.jpg included, is listed under a
                        // single other-files heading.
                        if (!FileTypes.GetMimeType(ext).StartsWith("audio/"))
                        {
                            if (!bTitle)
                            {
                                bTitle = true;
                                SendData("<br><h3>" + Languages.getText("otherfiles") + " :</h3>");
                            }
                            
                            SendData("<a href=\"" + htmlEncode(currFile) + "\"><img src=\"/img/" + FileTypes.GetIcon(ext) + "\" style=\"width:16px;height:16px;\">" + htmlEncode(currFile) + "</a><br>");
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Markup already sent stays in place, the error text follows it, and the finally
                // block still closes the page.
                SendData("<img src=\"/img/error.png\">Error : " + htmlEncode(ex.Message));
            }
            finally
            {
                // Runs on success, on error and on the early redirect return alike.
                if (currentView == ViewTypes.classic && bCloseTable)
                {
                    SendData("</table>");
                }

                SendData("</div>");
                SendData(HtmlPage.docEnd);
            }

            return true;
        }

        /// <summary>
        /// Writes one 32-pixel tile per subfolder, with a folders heading only when there is at
        /// least one; the picture and music views both use it.
        /// </summary>
        private void showFolders(string[] folders)
        {
            bool bTitle = false;

            foreach (string folder in folders)
            {
                if (!bTitle)
                {
                    bTitle = true;
                    SendData("<br><h3>" + Languages.getText("folders") + " :</h3>");
                }

                string currFolder = folder.Remove(0, sPhysicalPath.Length);
                string title = null;

                // Names longer than 16 characters are cut to 14 plus "...", and the full name is
                // kept in the title tooltip and the href.
                if (currFolder.Length > 16)
                {
                    // A 20-character name shows its first 14 characters plus "...", 17 in all;
                    // names of 16 characters or fewer stay whole.
                    title = currFolder;
                    currFolder = currFolder.Substring(0, 14) + "...";
                }

                // The href always uses the full name, so the shortened text never changes where
                // the link leads.
                SendData("\n<a " + (title == null ? "" : "title=\"" + htmlEncode(title) + "\"") + "class=\"folder\" href=\"" + htmlEncode(title == null ? currFolder : title) + "/\"><img src=\"/img/folderclosed.png\" style=\"width:32px;height:32px;\">" + htmlEncode(currFolder) + "</a>");
            }
        }

        // Menu for the returned result

        public void displayMenu(string myDevice)
        {
            // Builds the device home page in this order: special folders, media folders on memory
            // cards, free space of each card, free space of the device, other features, then
            // battery level. Each section opens and closes its own table, which is why Send clears
            // bCloseTable before calling this.
            SendData("<h3>" + Languages.getText("commonfolders") + " :</h3>");
            SendData("<table border=\"0\" width=\"100%\"><col/><col class=\"details\"/>");

            // One buffer is reused for all four special-folder lookups. StringBuilder.Replace
            // changes the buffer in place and returns it, so the slash conversion applies to the
            // same object that is concatenated.
            StringBuilder sbPath = new StringBuilder(255);

            // A special folder is listed only when the lookup returns true. Its link is "My
            // Device" plus the path with forward slashes, relative to the current page, and the
            // path is not HTML-encoded.
            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sbPath, PlatformAPI.Folders.CSIDL_PERSONAL, false))
            {
                SendData("\n<tr><td><a href=\"My Device" + sbPath.Replace('\\', '/') + "/\"><img src=\"/img/foldergreen.png\" style=\"width:32px;height:32px;\">" + Languages.getText("mydocuments") + "</a></td><td></td></tr>");
            }

            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sbPath, PlatformAPI.Folders.CSIDL_MYPICTURES, false))
            {
                SendData("\n<tr><td><a href=\"My Device" + sbPath.Replace('\\', '/') + "/\"><img src=\"/img/folderpicture.png\" style=\"width:32px;height:32px;\">" + Languages.getText("mypictures") + "</a></td><td></td></tr>");
            }

            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sbPath, PlatformAPI.Folders.CSIDL_MYMUSIC, false))
            {
                SendData("\n<tr><td><a href=\"My Device" + sbPath.Replace('\\', '/') + "/\"><img src=\"/img/foldermusic.png\" style=\"width:32px;height:32px;\">" + Languages.getText("mymusic") + "</a></td><td></td></tr>");
            }

            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sbPath, PlatformAPI.Folders.CSIDL_MYVIDEO, false))
            {
                SendData("\n<tr><td><a href=\"My Device" + sbPath.Replace('\\', '/') + "/\"><img src=\"/img/foldervideo.png\" style=\"width:32px;height:32px;\">" + Languages.getText("myvideos") + "</a></td><td></td></tr>");
            }

            // The file system root, whose subfolders are scanned twice below: once for media
            // folders, once for free space.
            DirectoryInfo root = new DirectoryInfo("\\");

            SendData("</table><br/><br/><h3>" + Languages.getText("mediafolders") + " :</h3><table border=\"0\" width=\"100%\">");

            // A \Music folder at the root gets a fixed entry ahead of the card folders.
            if (Directory.Exists("\\Music"))
            {
                SendData("\n<tr><td><a href=\"My Device/Music/\"><img src=\"/img/foldermusic.png\" style=\"width:32px;height:32px;\">Music</a></td><td></td></tr>");
            }

            // Root folders with both the Directory and Temporary attributes are the ones treated
            // as memory cards in both scans. The masked compare requires both bits, not just one
            // of them.
            FileAttributes cardAttributes = FileAttributes.Directory | FileAttributes.Temporary;

            foreach (DirectoryInfo card in root.GetDirectories())
            {
                // The try wraps each card, so a card that cannot be read adds an error row and the
                // scan goes on with the next one.
                try
                {
                    if ((card.Attributes & cardAttributes) == cardAttributes)
                    {
                        DirectoryInfo cardDir = new DirectoryInfo(card.FullName);

                        foreach (DirectoryInfo subDir in cardDir.GetDirectories())
                        {
                            // Only files directly inside each first-level subfolder of a card are
                            // counted; deeper folders are not opened.
                            FileInfo[] subFiles = subDir.GetFiles();

                            int iCount = 0;
                            int iPicturesCount = 0;
                            int iAudioCount = 0;
                            int iVideoCount = 0;

                            for (int i = 0; i < subFiles.Length; i++)
                            {
                                iCount++;

                                string mt = FileTypes.GetMimeType(subFiles[i].Extension);

                                if (mt.StartsWith("image/"))
                                {
                                    iPicturesCount++;
                                }
                                else if (mt.StartsWith("video/"))
                                {
                                    iVideoCount++;
                                }
                                else if (mt.StartsWith("audio/"))
                                {
                                    iAudioCount++;
                                }
                            }

                            string icon = null;

                            // Thresholds are tested in order and the first match picks the icon.
                            // With 10 files holding 3 images and 3 audio files, no single share
                            // passes, but 6 > 5 gives the plain folder icon; 4 media files of any
                            // mix leave the folder out. An empty folder compares 0 > 0 everywhere
                            // and is never listed.
                            if (iPicturesCount > 0.6 * iCount)
                            {
                                icon = "folderpicture.png";
                            }
                            else if (iAudioCount > 0.4 * iCount)
                            {
                                icon = "foldermusic.png";
                            }
                            else if (iVideoCount > 0.4 * iCount)
                            {
                                icon = "foldervideo.png";
                            }
                            else if (iAudioCount + iPicturesCount + iVideoCount > 0.5 * iCount)
                            {
                                icon = "folderclosed.png";
                            }

                            if (icon != null)
                            {
                                // Only the path and the name are encoded; the icon is one of the
                                // fixed names above.
                                SendData("\n<tr><td><a href=\"My Device" + htmlEncode(subDir.FullName.Replace('\\', '/')) + "/\"><img src=\"/img/" + icon + "\" style=\"width:32px;height:32px;\">" + htmlEncode(subDir.Name) + "</a></td><td></td></tr>");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SendData("<tr><td>Error (#1) : " + htmlEncode(ex.ToString()) + "</td><td></td></tr>");
                }
            }

            // The three counters are shared by every GetDiskFreeSpaceEx call below, each passing
            // them by reference.
            long freeBytesAvailable = 0;
            long totalBytes = 0;
            long totalFreeBytes = 0;

            foreach (DirectoryInfo card in root.GetDirectories())
            {
                try
                {
                    if ((card.Attributes & cardAttributes) == cardAttributes)
                    {
                        PlatformAPI.GetDiskFreeSpaceEx(card.FullName, ref freeBytesAvailable, ref totalBytes, ref totalFreeBytes);

                        // Bytes are divided by 1048576 in long arithmetic before becoming float,
                        // so the megabyte values are whole numbers: 2,000,000,000 bytes gives
                        // 1907. The percentage is truncated, e.g. 1000 used of 1907 is 52.4 and
                        // shows 52.
                        float fTotal = totalBytes / 1048576L;
                        float fUsed = (totalBytes - totalFreeBytes) / 1048576L;
                        int iPercent = (int)(fUsed / fTotal * 100f);

                        SendData("\n<tr><td style=\"width:200px;\"><a href=\"My Device" + htmlEncode(card.FullName.Replace('\\', '/')) + "/\"><img src=\"/img/memorycard.png\" style=\"width:32px;height:32px;\">" + htmlEncode(card.Name) + "</a></td>");
                        SendData("\n<td>");
                        // The bar comes first, then the free and total megabytes as text in the
                        // same cell.
                        showProgressBar(iPercent);
                        SendData((totalFreeBytes / 1048576L) + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + (totalBytes / 1048576L) + " " + Languages.getText("mb") + " </td></tr>");
                    }
                }
                catch (Exception ex)
                {
                    SendData("<tr><td>Error (#2) : " + htmlEncode(ex.ToString()) + "</td><td></td></tr>");
                }
            }

            SendData("\n</table><br><br><h3>" + Languages.getText("browsefs") + " :</h3><table border=\"0\" width=\"100%\">");

            try
            {
                // Same computation for the device root, shown as a single row linked to My
                // Device/.
                PlatformAPI.GetDiskFreeSpaceEx("\\", ref freeBytesAvailable, ref totalBytes, ref totalFreeBytes);

                float fTotal = totalBytes / 1048576L;
                float fUsed = (totalBytes - totalFreeBytes) / 1048576L;
                int iPercent = (int)(fUsed / fTotal * 100f);

                SendData("\n<tr><td style=\"width:200px;\"><a href=\"My Device/\"><img src=\"/img/device.png\" style=\"width:32px;height:32px;\">" + myDevice + "</a></td>");
                SendData("\n<td>");
                showProgressBar(iPercent);
                SendData((totalFreeBytes / 1048576L) + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + (totalBytes / 1048576L) + " " + Languages.getText("mb") + " </td></tr></tr></table>");
            }
            catch (Exception ex)
            {
                SendData("<tr><td>Error (#3) : " + htmlEncode(ex.ToString()) + "</td><td></td></tr>");
            }

            SendData("<br><br><h3>" + Languages.getText("otherfeatures") + " :</h3>");
            SendData("\n<div style=\"width:500px;\"><img src=\"/img/messaging.png\" style=\"width:32px;height:32px;margin:5px 5px 5px 5px;\">" + Languages.getText("sendsms") + " (not available in this beta version)</div>");
            SendData("\n<div style=\"width:500px;\"><a href=\"/regedit/\"><img src=\"/img/app.png\" style=\"width:32px;height:32px;margin:5px 5px 5px 5px;\">" + Languages.getText("registryeditor") + "</a></div>");
            SendData("\n<div style=\"width:500px;\"><img src=\"/img/remotecontrol.png\" style=\"width:32px;height:32px;margin:5px 5px 5px 5px;\">" + Languages.getText("remotecontrol") + " (not available in this beta version)</div>");

            // BatteryLifePercent replaces the -1 start value right after the call. The call's
            // return value is not checked, so the level is read from the struct either way.
            int iBatteryLevel = -1;

            PlatformAPI.SYSTEM_POWER_STATUS_EX2 powerStatus = new PlatformAPI.SYSTEM_POWER_STATUS_EX2();
            // The struct's size is passed through Marshal.SizeOf.
            PlatformAPI.GetSystemPowerStatusEx2(powerStatus, (uint)Marshal.SizeOf(powerStatus), true);
            iBatteryLevel = powerStatus.BatteryLifePercent;

            // 255 is the level of a battery whose charge is unknown
            if (iBatteryLevel != -1 && iBatteryLevel != 255)
            {
                SendData("\n<br><br><h3>" + Languages.getText("batterylevel") + " :</h3>");
                // The level goes straight to showProgressBar as a percentage.
                showProgressBar(iBatteryLevel);
                SendData("<br/><div style=\"width: 200px;\"><b>Information:</b><br/>WIFI Remote Access will be disabled automatically after 10 minutes of inactivity to save battery power.<br/>Don't forget to disable the WIFI connection manually when you don't need it anymore.</div>");
            }
        }

        /// <summary>
        /// Draws a 40-pixel label and a 200-pixel bar whose fill is two pixels per percent: 52
        /// gives a 104-pixel fill. The floated divs let the caller write text right after the bar
        /// in the same cell.
        /// </summary>
        public void showProgressBar(int pct)
        {
            SendData("<div style=\"float:left;width:40px;font-size:12px;height:16px;\">" + pct + " % </div><div style=\"font-size:0px;background-repeat:repeat-x;float:left;display:inline;width:200px;height:16px;background-color:#FFEEDD;\"><div style=\"float:left;display:inline;background-color:orange;background-image:url('/img/gauge.png'); width:" + (pct * 2) + "px;height:16px;\"></div></div> ");
        }

        /// <summary>
        /// Returns the text from the last '.' on, dot included, e.g. ".mp3" for "song.mp3", or null
        /// when there is no dot.
        /// </summary>
        public string getFileExt(string filename)
        {
            int index = filename.LastIndexOf('.');

            if (index != -1)
            {
                return filename.Substring(index);
            }

            return null;
        }

        /// <summary>
        /// Escapes the five characters that are special in HTML text and quoted attributes. '&amp;'
        /// goes first so the entities added after it are not escaped again. Null passes through and
        /// concatenates as an empty string.
        /// </summary>
        private static string htmlEncode(string s)
        {
            if (s == null) return null;
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        /// <summary>
        /// Escapes text for a single-quoted JavaScript string. Backslash goes first so the escapes
        /// added later are not doubled. '%' becomes "%25", because the string ends up inside a
        /// javascript: URL, which is percent-decoded before it runs.
        /// </summary>
        private static string jsEncode(string s)
        {
            // Null passes through, as in htmlEncode.
            if (s == null) return null;
            return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("%", "%25");
        }
    }
}
