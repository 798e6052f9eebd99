// Stand-in for the device's Pocket Outlook contact store (Microsoft.WindowsMobile.PocketOutlook):
// the contacts are read from contacts.txt beside httpserv.exe, one contact a line as
// "name;mobile number". Without that file there are no contacts.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class OutlookSession : IDisposable
    {
        public ContactFolder Contacts
        {
            get { return new ContactFolder(Util.AppPath.getAppPath() + "/contacts.txt"); }
        }

        public SmsAccount SmsAccount
        {
            get { return new SmsAccount(); }
        }

        /// <summary>
        /// The device releases the session's native handle here; this stand-in holds none.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SmsAccount
    {
    }

    public class ContactFolder
    {
        ContactCollection items = new ContactCollection();

        public ContactFolder(string path)
        {
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim() == "")
                    continue;
                string[] fields = line.Split(new char[] { ';' }, 2);
                items.Add(new Contact(fields[0].Trim(), fields.Length == 2 ? fields[1].Trim() : ""));
            }
        }

        public ContactCollection Items
        {
            get { return items; }
        }
    }

    public class ContactCollection : List<Contact>
    {
    }

    public class Contact
    {
        string name;
        string mobileTelephoneNumber;

        public Contact(string name, string mobileTelephoneNumber)
        {
            this.name = name;
            this.mobileTelephoneNumber = mobileTelephoneNumber;
        }

        public string MobileTelephoneNumber
        {
            get { return mobileTelephoneNumber; }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
