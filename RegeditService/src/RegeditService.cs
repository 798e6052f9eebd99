/*
 * Serves an HTML page for browsing and editing the Windows registry, for clients with a valid
 * session. RegeditService.Exec takes a session ID from the SID cookie or query string and checks
 * it against the server's sessions together with the client's IP. Without a match it redirects to
 * /authent/; with one it hands the ID to a RegeditResponse. RegeditResponse.Send writes the page:
 * a breadcrumb built from the "key" parameter, then either the four root hives or the opened key's
 * subkeys, values and forms. A POST whose token equals the session ID creates a subkey or sets a
 * value before the listing is written, so the page already shows the change.
 */
using System;
using System.Collections.Generic;
using System.Net;

using httpserv;
using httpserv.Services;
using httpserv.Responses;
using httpserv.Utils;

namespace RegeditService
{
    class RegeditService : Service
    {
        public RegeditService()
        {
        }

        /// <summary>
        /// Returns the result of sending the redirect when no session is found; otherwise sends the
        /// editor page and returns true whatever sendResponse reported.
        /// </summary>
        public override bool Exec()
        {
            bool session_ok = false;
            string sid = null;
            // The cookie takes precedence: the query parameter is read only when no SID cookie is
            // present.
            if (Request.Cookies.ContainsKey("SID"))
            {
                sid = Request.Cookies["SID"];
            }
            else if (Request.GetParams.ContainsKey("SID"))
            {
                sid = Request.GetParams["SID"];
            }

            if (sid != null)
            {
                // The client's IP is passed along with the ID, and a null result counts as no
                // session.
                Session s = Request.ServerInstance.sessions.getSessionFromSID(sid, ClientIP.getClientIP(Request.client));
                if (s != null)
                {
                    session_ok = true;
                }
            }

            if (!session_ok)
            {
                ErrorResponse er = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                er.newLocation = "/authent/";
                // Any request carrying a body, such as a posted form, also gets its connection
                // marked for closing along with the redirect.
                if (Request.ContentLength != 0)
                {
                    er.mustCloseConnection = true;
                }
                return sendResponse(er);
            }
            
            RegeditResponse r = new RegeditResponse(Request);
            // The forms on the page embed this ID as their token, and Send compares posted tokens
            // against it.
            r.sid = sid;
            sendResponse(r);
            
            return true;
        }
    }

    class RegeditResponse : Response
    {
        /// <summary>
        /// Holds the key path with its outer slashes trimmed, such as HKEY_CURRENT_USER/Software;
        /// it stays null on the root page, and printKey, printValue and showAddEditValue build
        /// their links from it.
        /// </summary>
        string key = null; // /HKEY_LOCAL_MACHINE/SOFTWARE/...
        public string sid = null; // sent back by each form, which a form posted from another site cannot hold
        List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();

        public RegeditResponse(HttpRequest req) : base(req)
        {
        }

        /// <summary>
        /// Writes the header and page start before any registry access, so every later exit,
        /// including the error paths, happens mid-page.
        /// </summary>
        public override bool Send()
        {
            SendResponseHeaders();
            SendData(HtmlPage.docStart1);
            SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
            SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
            SendData(HtmlPage.docStart2);

            SendData("<h1><img src=\"/img/app.png\"/>" + Languages.getText("registryeditor") + "</h1>");
            string mes = "";
            // A null key selects the root listing of hives further down.
            key = request.AllParams["key"];

            string breadcrumb = "<a href=\"/regedit/\">" + Languages.getText("root") + "</a>/";

            if (key != null)
            {
                // For "/HKEY_CURRENT_USER/Software/" this gives two segments, so the breadcrumb
                // links to "?key=HKEY_CURRENT_USER%2F" and then to
                // "?key=HKEY_CURRENT_USER%2FSoftware%2F"; the trailing slash of each link is
                // trimmed again when it is followed.
                key = key.Trim('/');
                string[] keys = key.Split('/');
                string currentkey = "";

                for (int i = 0; i < keys.Length; i++)
                {
                    currentkey += keys[i] + "/";
                    breadcrumb += "<a href=\"?key=" + Uri.EscapeDataString(currentkey) + "\">" + WebUtility.HtmlEncode(keys[i]) + "</a>/";
                }
            }
            
            SendData("<h2>" + breadcrumb + "</h2>");
            // The toolbar holds a single item, a home link to /fs/.
            menu.Add(new HtmlPage.MenuItem(Languages.getText("home"), "/fs/", "/img/favorites.png", "menu"));

            for (int i = 0; i < menu.Count; i++)
            {
                SendData("<a id=\"" + menu[i].id + "\" class=\"menuItem\" href=\"" + menu[i].url + "\"><img src=\"" + menu[i].image + "\" class=\"toolbarImg\">" + menu[i].text + "</a>");
            }

            SendData("<div class=\"separator\">&nbsp;</div>");


            if (key == null)
            {
                // A hive's ToString gives its name, such as HKEY_LOCAL_MACHINE, which is the same
                // string the first path segment is compared against below; with key null, printKey
                // builds "/regedit/?key=/HKEY_LOCAL_MACHINE", and the leading slash is trimmed on
                // the next request.
                printKey(Microsoft.Win32.Registry.ClassesRoot.ToString());
                printKey(Microsoft.Win32.Registry.CurrentUser.ToString());
                printKey(Microsoft.Win32.Registry.LocalMachine.ToString());
                printKey(Microsoft.Win32.Registry.Users.ToString());
            }
            else
            {
                string val = request.AllParams["value"];
                string kind = request.AllParams["datatype"];

                // The first segment picks the hive and the rest are opened one level at a time.
                string[] keys = key.Split('/');
                Microsoft.Win32.RegistryKey rk = null;
                if (keys[0] == Microsoft.Win32.Registry.ClassesRoot.ToString())
                {
                    rk = Microsoft.Win32.Registry.ClassesRoot;
                }
                else if (keys[0] == Microsoft.Win32.Registry.CurrentUser.ToString())
                {
                    rk = Microsoft.Win32.Registry.CurrentUser;
                }
                else if (keys[0] == Microsoft.Win32.Registry.LocalMachine.ToString())
                {
                    rk = Microsoft.Win32.Registry.LocalMachine;
                }
                else if (keys[0] == Microsoft.Win32.Registry.Users.ToString())
                {
                    rk = Microsoft.Win32.Registry.Users;
                }

                if (rk == null)
                {
                    // Any first segment other than the four hive names ends Send here with false.
                    return false;
                }

                for (int i = 1; i < keys.Length && rk != null; i++)
                {
                    // Each parent, including the hive itself, is closed once its child has been
                    // opened, so at most one key is open after each step.
                    Microsoft.Win32.RegistryKey parent = rk;
                    try
                    {
                        // opened for writing only when a form is posted, so that a protected key can still be viewed
                        rk = rk.OpenSubKey(keys[i], request.HttpMethod == "POST");
                    }
                    catch (System.Security.SecurityException)
                    {
                        // A denied key is treated like a missing one: OpenSubKey returns null for
                        // a missing subkey, and either way the loop stops.
                        rk = null;
                    }
                    parent.Close();
                }

                if (rk == null)
                {
                    SendData("<p style=\"background-color:#FFEEEE;border-color:#DD0000;border-style:solid;\">Error : the key does not exist or cannot be opened</p>");
                    SendData(HtmlPage.docEnd);
                    // The page is closed off here, so a missing key still yields a complete page
                    // and true.
                    return true;
                }


                // A POST whose token differs from the session ID changes nothing; it only shows
                // this message above the listing.
                if (request.HttpMethod == "POST" && request.AllParams["token"] != sid)
                {
                    mes = "<p style=\"background-color:#FFEEEE;border-color:#DD0000;border-style:solid;\">Error : the form was not sent from this page</p>";
                }
                else if (request.HttpMethod == "POST")
                {
                    // modification de valeur ou creation de cle
                    string newkey = request.AllParams["newkey"];
                    // The form for adding a value sends regvalue, while the form for editing sends
                    // value, which is read into val above.
                    string newvalue = request.AllParams["regvalue"];
                    string valuedata = request.AllParams["valuedata"];
                    try
                    {
                        // newkey wins over any value fields in the same post; CreateSubKey also
                        // opens an existing subkey, and the handle is closed at once because only
                        // the listing below is needed.
                        if (newkey != null)
                        {
                            rk.CreateSubKey(newkey).Close();
                            mes = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">Key added</p>";
                        }
                        else
                        {
                            // A missing or unrecognised datatype leaves the kind as Unknown, and
                            // valuedata is then passed on as a plain string.
                            Microsoft.Win32.RegistryValueKind rvk = Microsoft.Win32.RegistryValueKind.Unknown;
                            if (kind == "Binary")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.Binary;
                            }
                            else if (kind == "DWord")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.DWord;
                            }
                            else if (kind == "QWord")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.QWord;
                            }
                            else if (kind == "String")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.String;
                            }
                            else if (kind == "MultiString")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.MultiString;
                            }
                            else if (kind == "ExpandString")
                            {
                                rvk = Microsoft.Win32.RegistryValueKind.ExpandString;
                            }

                            object data = valuedata;


                            if (rvk == Microsoft.Win32.RegistryValueKind.Binary)
                            {
                                // Parses the hyphen form that getTextValue produces, so "0A-FF"
                                // becomes the bytes 0x0A and 0xFF; an unparsable pair throws, and
                                // the catch below shows the error.
                                string[] s_data = valuedata.Split('-');
                                data = new byte[s_data.Length];
                                for (int i = 0; i < s_data.Length; i++)
                                {
                                    ((byte[])data)[i] = Convert.ToByte(s_data[i], 16);
                                }
                            }
                            else if (rvk == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                // The number is read as unsigned and cast to Int32 for storage as
                                // a DWord, so "4294967295" becomes -1 when the cast runs
                                // unchecked, which is the bit pattern 0xFFFFFFFF; getTextValue
                                // reverses this cast.
                                UInt32 data32 = UInt32.Parse(valuedata);
                                data = (Int32)data32;
                            }
                            else if (rvk == Microsoft.Win32.RegistryValueKind.QWord)
                            {
                                // Does the same for 64 bits: "18446744073709551615" becomes -1 as
                                // an Int64.
                                UInt64 data64 = UInt64.Parse(valuedata);
                                data = (Int64)data64;
                            }
                            else if (rvk == Microsoft.Win32.RegistryValueKind.MultiString)
                            {
                                // Each line of the textarea becomes one string, and trimming '\r'
                                // undoes the "\r\n" join that getTextValue uses when it fills the
                                // edit box.
                                string[] tmpstr = ((string)data).Split('\n');
                                for (int i = 0; i < tmpstr.Length; i++)
                                {
                                    tmpstr[i] = tmpstr[i].Trim('\r');
                                }
                                data = tmpstr;
                            }


                            // A name in regvalue means a new value; otherwise val, the name from
                            // the hidden field of the edit form, is overwritten.
                            if (newvalue != null)
                            {
                                // ajout d'une nouvelle valeur
                                rk.SetValue(newvalue, data, rvk);
                                mes = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">Value added</p>";
                            }
                            else
                            {
                                // modification d'une valeur
                                rk.SetValue(val, data, rvk);
                                mes = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">Value updated</p>";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while parsing or writing, including one from a key opened
                        // read-only, ends up in this message with the exception text HTML-encoded.
                        mes = "<p style=\"background-color:#FFEEEE;border-color:#DD0000;border-style:solid;\">Error : " + WebUtility.HtmlEncode(e.ToString()) + "</p>";
                    }
                }

                SendData(mes);




                SendData("<br/><h3>" + Languages.getText("keys") + " :</h3>");
                // Subkey and value names are sorted so the listing comes out in alphabetical
                // order.
                string[] subkeys = rk.GetSubKeyNames();
                Array.Sort(subkeys);
                string[] valuenames = rk.GetValueNames();
                Array.Sort(valuenames);
                for (int i = 0; i < subkeys.Length; i++)
                {
                    printKey(subkeys[i]);
                }

                if (subkeys.Length == 0)
                {
                    SendData(Languages.getText("empty") + "<br/>");
                }


                SendData("<br/><h3>" + Languages.getText("addkey") + " :</h3>");
                // The form posts back to the same key, and the hidden token lets the check above
                // accept it.
                SendData("<form method=\"POST\" action=\"?key=" + Uri.EscapeDataString(key) + "\">");
                SendData("<input type=\"hidden\" name=\"token\" value=\"" + sid + "\"/>");
                SendData("Add a key : <input type=\"text\" name=\"newkey\"/><input type=\"submit\" value=\"OK\"/>");
                SendData("</form>");


                SendData("<br/><br/><h3>" + Languages.getText("values") + " :</h3>");
                for (int i = 0; i < valuenames.Length; i++)
                {
                    // Each value is shown in the same text form used by the edit box.
                    object data = getTextValue(rk, valuenames[i]);
                    Microsoft.Win32.RegistryValueKind rvk = rk.GetValueKind(valuenames[i]);
                    printValue(valuenames[i], data.ToString(), rvk.ToString());
                }
                if (valuenames.Length == 0)
                {
                    SendData(Languages.getText("empty") + "<br/>");
                }



                // val and kind come from a printValue link, so following one opens the edit form
                // for that value with its type already selected.
                if (val != null)
                {
                    showAddEditValue(rk, val, kind);
                }
                else
                {
                    showAddEditValue(rk, null, null);
                }
                // Closes the last key opened by the walk above; the parents were already closed
                // there.
                rk.Close();
            }
            
            
            SendData("<p>&nbsp;</p>");
            SendData(HtmlPage.docEnd);
            return true;
        }


        /// <summary>
        /// Turns a value into display text: bytes become "0A-FF", a DWord of -1 becomes
        /// "4294967295", and a multi-string's lines are joined with "\r\n"; the result is cast to
        /// string at the end.
        /// </summary>
        private string getTextValue(Microsoft.Win32.RegistryKey rk, string val)
        {
            object data = rk.GetValue(val);
            Microsoft.Win32.RegistryValueKind kind = rk.GetValueKind(val);
            // values of the other kinds (no type, links, resource lists) are read as bytes too
            if (kind == Microsoft.Win32.RegistryValueKind.Binary || data is byte[])
            {
                data = BitConverter.ToString(data as byte[]);
            }
            else if (kind == Microsoft.Win32.RegistryValueKind.DWord)
            {
                Int32 d = (Int32)data;
                data = ((UInt32)d).ToString();
            }
            else if (kind == Microsoft.Win32.RegistryValueKind.QWord)
            {
                Int64 d = (Int64)data;
                data = ((UInt64)d).ToString();
            }
            else if (kind == Microsoft.Win32.RegistryValueKind.MultiString)
            {
                string[] d = (string[])data;
                string s = "";
                for (int i = 0; i < d.Length; i++)
                {
                    s += d[i];
                    if (i != d.Length - 1)
                    {
                        s += "\r\n";
                    }
                }
                data = s;
            }
            return (string)data;
        }

        /// <summary>
        /// Writes the edit form when val is set and the add form when it is null; kind only decides
        /// which type button starts out checked.
        /// </summary>
        public void showAddEditValue(Microsoft.Win32.RegistryKey rk, string val, string kind)
        {
            if (val != null)
            {
                SendData("<br/><h3>" + Languages.getText("editvalue") + "</h3>");
            }
            else
            {
                SendData("<br/><h3>" + Languages.getText("addvalue") + "</h3>");
            }
            
            if (val != null)
            {
                SendData("<form action=\"?key=" + Uri.EscapeDataString(key) + "\" method=\"POST\">");
                // This hidden name leaves regvalue absent from the post, so the write goes to this
                // existing value rather than making a new one.
                SendData("<input type=\"hidden\" name=\"value\" value=\"" + WebUtility.HtmlEncode(val) + "\"/>");

                SendData("<table>");
                
                object data = getTextValue(rk, val);

                SendData("<tr><td>" + Languages.getText("value") + " :</td><td>" + WebUtility.HtmlEncode(val) + "</td></tr>");
                SendData("<tr><td>" + Languages.getText("data") + " : </td><td>");
                // The textarea starts with the current data in the text form that the parsing in
                // Send reads back.
                SendData("<textarea rows=\"3\" cols=\"80\" name=\"valuedata\">" + WebUtility.HtmlEncode(data.ToString()) + "</textarea>");
                SendData("</td></tr>");
            }
            else
            {
                SendData("<form action=\"?key=" + Uri.EscapeDataString(key) + "\" method=\"POST\">");
                SendData("<table>");
                // Filling regvalue is what makes a post count as adding a value.
                SendData("<tr><td>" + Languages.getText("value") + " :</td><td><input type=\"text\" name=\"regvalue\"/></td></tr>");
                SendData("<tr><td>" + Languages.getText("data") + " :</td><td><textarea rows=\"3\" cols=\"80\" name=\"valuedata\"></textarea></td></tr>");
            }

            

            SendData("<tr><td>" + Languages.getText("kind") + " :</td><td>");
            // These value strings must match the datatype names that Send compares against when it
            // picks the kind to store.
            SendData("<br/><img src=\"/img/registryBinary.png\"/><label for=\"inputBinary\"><input id=\"inputBinary\" type=\"radio\" name=\"datatype\" value=\"Binary\"" + (kind=="Binary"?" checked=\"true\"":"") + "/>Binary</label>");
            SendData("<br/><img src=\"/img/registryDWord.png\"/><label for=\"inputDWord\"><input id=\"inputDWord\" type=\"radio\" name=\"datatype\" value=\"DWord\"" + (kind=="DWord"?" checked=\"true\"":"") + "/>DWord</label>");
            SendData("<br/><img src=\"/img/registryQWord.png\"/><label for=\"inputQWord\"><input id=\"inputQWord\" type=\"radio\" name=\"datatype\" value=\"QWord\"" + (kind == "QWord" ? " checked=\"true\"" : "") + "/>QWord</label>");
            SendData("<br/><img src=\"/img/registryString.png\"/><label for=\"inputS\"><input id=\"inputS\" type=\"radio\" name=\"datatype\" value=\"String\"" + (kind=="String"?" checked=\"true\"":"") + "/>String</label>");
            SendData("<br/><img src=\"/img/registryMultiString.png\"/><label for=\"inputMS\"><input id=\"inputMS\" type=\"radio\" name=\"datatype\" value=\"MultiString\"" + (kind=="MultiString"?" checked=\"true\"":"") + "/>MultiString</label>");
            SendData("<br/><img src=\"/img/registryExpandString.png\"/><label for=\"inputES\"><input id=\"inputES\" type=\"radio\" name=\"datatype\" value=\"ExpandString\"" + (kind=="ExpandString"?" checked=\"true\"":"") + "/>ExpandString</label>");
            // Both forms carry the session ID as a token, inside the same table cell as the type
            // buttons.
            SendData("<input type=\"hidden\" name=\"token\" value=\"" + sid + "\"/>");
            SendData("</td></tr>");

            SendData("<tr><td colspan=\"2\" style=\"text-align:right;\"><input type=\"submit\" value=\"OK\" style=\"width:100px; height:30px;\"/></td></tr>");

            SendData("</table>");
            SendData("</form>");

        }


        /// <summary>
        /// Builds the link by adding the child name to the current path, so the child's page opens
        /// that subkey one level deeper.
        /// </summary>
        public void printKey(string key)
        {
            string url = "/regedit/?key=" + (this.key != null ? Uri.EscapeDataString(this.key) : "") + "/" + Uri.EscapeDataString(key);
            
            SendData("<a href=\"" + url + "\"><img src=\"/img/folderclosed.png\" style=\"width:32px;height:32px;\"/>" + WebUtility.HtmlEncode(key) + "</a><br/>");
        }

        public void printValue(string val, string data, string type)
        {
            // The datatype in this link is the kind's enum name, and it picks both the icon, such
            // as registryDWord.png, and the type button that starts checked in the edit form.
            string url = "/regedit/?key=" + Uri.EscapeDataString(key) + "&value=" + Uri.EscapeDataString(val) + "&datatype=" + type;
            SendData("<a href=\"" + url + "\"><img src=\"/img/registry" + type + ".png\" alt=\"" + type + "\" title=\"" + type + "\" style=\"width:32px;height:32px;\"/>" + WebUtility.HtmlEncode(val) + "</a> = " + WebUtility.HtmlEncode(data) +"<br/>");
        }
    }
}
