// Stand-in for the device's MAPI messaging calls: they succeed and do nothing.
using System;

namespace Util
{
    public class MAPI
    {
        public interface IMAPISession
        {
        }

        public static int MAPIInitialize(IntPtr lpMapiInit)
        {
            return 0;
        }

        public static int MAPILogonEx(int ulUIParam, string lpszProfileName, string lpszPassword, int flFlags, ref IMAPISession lppSession)
        {
            return 0;
        }
    }
}
