// Stand-in for the device's MAPI messaging calls: they succeed and do nothing.
using System;

namespace Util
{
    public class MAPI
    {
        public interface IMAPISession
        {
            int Logoff(int ulUIParam, int ulFlags, int ulReserved);
        }

        class MAPISession : IMAPISession
        {
            public int Logoff(int ulUIParam, int ulFlags, int ulReserved)
            {
                return 0;
            }
        }

        public static int MAPIInitialize(IntPtr lpMapiInit)
        {
            return 0;
        }

        public static void MAPIUninitialize()
        {
        }

        /// <summary>
        /// Ignores profile, password and flags and always succeeds; real MAPI logon can fail.
        /// </summary>
        public static int MAPILogonEx(int ulUIParam, string lpszProfileName, string lpszPassword, int flFlags, ref IMAPISession lppSession)
        {
            lppSession = new MAPISession();
            return 0;
        }
    }
}
