/*
 * Builds XHTML pages. The body is collected in a buffer, either appended piece by piece or loaded
 * from a .inc template under res/public. ToString wraps the body in a fixed doctype and head, an
 * optional title, stylesheet links and closing tags. Placeholders of the form <%=NAME%> are filled
 * from the shared replacements table, which the static constructor points at the current language
 * dictionary. A name with no entry is replaced by the name itself. Template text is substituted
 * once when loaded, and the whole body again when rendered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace httpserv
{
    public class HtmlPage
    {
        public static String docStart1 = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n<head>\r\n";
        public static String docStart2 = "</head>\r\n<body>\r\n";
        public static String docEnd = "</body>\r\n</html>";

        public String title;
        public List<String> styleSheets = new List<string>(1);

        private StringBuilder sbBody = new StringBuilder(8192);

        /// <summary>
        /// The static constructor assigns Languages.currentLanguage to this field, so both names
        /// refer to the same dictionary. Placeholder names are looked up exactly as written, and
        /// that loader upper-cases its keys, so &lt;%=APPNAME%&gt; finds a text while
        /// &lt;%=appname%&gt; just becomes "appname".
        /// </summary>
        public static Dictionary<String, String> replacements = new Dictionary<string,string>();
        /// <summary>
        /// Lazy match, so each placeholder on a line is captured with its own name.
        /// </summary>
        static Regex regex = new Regex("<%=(?<name>.+?)%>", RegexOptions.Compiled);

        static HtmlPage()
        {
            replacements = Languages.currentLanguage;
        }

        public void AppendString(String data)
        {
            sbBody.Append(data);
        }

        /// <summary>
        /// MatchEvaluator for regex: it returns the translation for the captured name, or the bare
        /// name when the table has no such key.
        /// </summary>
        private static String me_replacement(Match m)
        {
            String key = m.Result("${name}");
            if (replacements.ContainsKey(key))
                return replacements[key];
            return key;
        }


        /// <summary>
        /// Replaces the whole body, so anything appended before this call is lost. Append after
        /// loading instead.
        /// </summary>
        public void loadTemplate(String name)
        {
            sbBody = new StringBuilder(loadContent(name));
        }

        public static String loadContent(String name)
        {
            // The name maps to a fixed file, e.g. "login" opens <app path>/res/public/login.inc.
            // FileMode.Open throws if that file does not exist.
            FileStream fs = new FileStream(Util.AppPath.getAppPath() + "/res/public/" + name + ".inc", FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader sr = new StreamReader(fs);
            String data;
            data = sr.ReadToEnd();
            sr.Close();
            fs.Close();

            data = regex.Replace(data, new MatchEvaluator(me_replacement));
            return data;
        }
        
        /// <summary>
        /// The title and stylesheet hrefs are inserted as given, with no placeholder substitution
        /// and no escaping. Only the body goes through regex.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.Append(HtmlPage.docStart1);
            if (title != null)
            {
                sb.Append("\t<title>" + title + "</title>");
            }

            foreach (String css in styleSheets)
            {
                sb.Append("\t<link rel=\"stylesheet\" type=\"text/css\" href=\"" + css + "\" />");
            }

            sb.Append(HtmlPage.docStart2);

            // This second pass also substitutes text appended after loadTemplate, and any
            // placeholder that a translation value from the first pass brought in.
            sb.Append(regex.Replace(sbBody.ToString(), new MatchEvaluator(me_replacement)));

            sb.Append(HtmlPage.docEnd);
            return sb.ToString();
        }


        public class MenuItem
        {
            public String text;
            public String url;
            public String image;
            public String id;

            public MenuItem(String text, String url, String image, String id)
            {
                this.text = text;
                this.url = url;
                this.image = image;
                this.id = id;
            }
        }

    }
}
