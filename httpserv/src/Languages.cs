/*
 * Loads, once per process in the static constructor, a key=value text file from res/languages
 * named by the current culture's two-letter code, falling back to "en". Keys are stored
 * upper-cased. getText upper-cases its id and returns the text, or the id itself when no text
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace httpserv
{
    public class Languages
    {
        public static Dictionary<String, String> currentLanguage;

        static Languages()
        {
            currentLanguage = new Dictionary<String, String>();
            String path = Util.AppPath.getAppPath();
            String lang_file_folder   = path + "/res/languages/";
            String cul = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            String lang_file_path = lang_file_folder + cul;
            if (File.Exists(lang_file_path))
                lang_file_folder = lang_file_path;
            else
                lang_file_folder += "en";

            // Each line is split at its first '=', so values may contain '='. A line with no '='
            // makes Substring throw. Keys that collide after upper-casing make Add throw.
            StreamReader sr = File.OpenText(lang_file_folder);
            while (!sr.EndOfStream)
            {
                String line = sr.ReadLine();
                int i = line.IndexOf('=');
                currentLanguage.Add(line.Substring(0, i).ToUpper(), line.Substring(i + 1));
            }
            sr.Close();
        }

        public static String getText(String id)
        {
            // For example, "appname" is looked up as "APPNAME". An unknown id comes back
            // upper-cased.
            id = id.ToUpper();
            if (currentLanguage.ContainsKey(id))
                return currentLanguage[id];
            else
                return id;
        }
    }
}
