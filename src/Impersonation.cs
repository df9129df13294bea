/*
 * Runs code under another account's credentials. The constructor logs the account on and
 * impersonates it on the calling thread; Dispose reverts to the process identity and closes the
 * token. A failure in either step throws SecurityException with the Win32 error code, so a caller
 * only ever receives an instance that is impersonating, and must dispose it to end the
 * impersonation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;  

namespace RalraVel
{
    public class Impersonation : IDisposable
    {
        private bool _impersonating = false;

        public Impersonation(string domain, string username, string password)
        {
            // This is the logon type for logging on using the supplied credentials
            const int LOGON32_LOGON_NEW_CREDENTIALS = 9;            
            // With the new-credentials logon type, the token keeps the local identity and uses the
            // given credentials only for outbound network access.
            const int LOGON32_PROVIDER_DEFAULT = 0;         

            // An empty domain becomes ".", which names the local machine for LogonUser.
            if (string.IsNullOrEmpty(domain)){ domain = ".";}
            GlobalVars.log.WriteLog("Logon user " + username);

            // Call LogonUser to obtain an impersonation token
            if (!LogonUser(
                username,
                domain,
                password,
                LOGON32_LOGON_NEW_CREDENTIALS,
                LOGON32_PROVIDER_DEFAULT,
                out _userHandle))
            {
                int errorCode = Marshal.GetLastWin32Error();
                GlobalVars.log.WriteLog("Error logon user: " + errorCode);                
                throw new SecurityException($"Logon failed with error code: {errorCode}");
            }

            GlobalVars.log.WriteLog("Impersonate user " + username);
            // Start impersonating the user using the token
            if (!ImpersonateLoggedOnUser(_userHandle))
            {
                int errorCode = Marshal.GetLastWin32Error();
                GlobalVars.log.WriteLog("Error impersonating user: " + errorCode);                
                // The token is closed here because the constructor throws, so the caller never
                // gets an instance on which to call Dispose.
                CloseHandle(_userHandle);
                throw new SecurityException($"Impersonation failed with error code: {errorCode}");
            }

            _impersonating = true;
        }

        public void Dispose()
        {
            // It reverts first, then closes the handle, and resets both fields, so calling Dispose
            // a second time does nothing.
            if (_impersonating)
            {
                RevertToSelf();
                _impersonating = false;
            }

            if (_userHandle != IntPtr.Zero)
            {
                CloseHandle(_userHandle);
                _userHandle = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Stays zero until LogonUser succeeds; Dispose treats zero as "no token to close".
        /// </summary>
        private IntPtr _userHandle = IntPtr.Zero;
    }
}
