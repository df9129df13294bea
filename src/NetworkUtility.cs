/*
 * Prepares access to a share in two independent steps: optional impersonation of an account, and
 * optional connection to the share with separate network credentials through WNetAddConnection2.
 * Each step runs only when both its user name and its password are non-null, and a failure in one
 * step does not skip the other. Errors are logged and reported through ErrorCode instead of being
 * thrown. The returned Impersonation, if any, stays active until the caller disposes it.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RalraVel
{
    public class NetworkUtility
    {
        /// <summary>
        /// Sequential layout makes this class match the native NETRESOURCE block field for field,
        /// so the member order must not change. Being a class, it is passed to the native call by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public ResourceScope dwScope = 0;
            public ResourceType dwType = 0;
            public ResourceDisplayType dwDisplayType = 0;
            public ResourceUsage dwUsage = 0;
            public string? lpLocalName = null;
            public string? lpRemoteName = null;
            public string? lpComment = null;
            public string? lpProvider = null;
        }

        public enum ResourceScope
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        public enum ResourceDisplayType
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000a,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b
        }

        public enum ResourceType
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003
        }

        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 2,
            RESOURCEUSAGE_NOLOCALDEVICE = 4,
            RESOURCEUSAGE_SIBLING = 8,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// The combined value is 0x13, from 0x1 | 0x2 | 0x10.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }


        /// <summary>
        /// Returns zero on success and a Win32 error code otherwise. SetLastError is not requested,
        /// so the return value is the only source of the error.
        /// </summary>
        [DllImport("Mpr.dll")]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string? lpPassword, string? lpUsername, uint dwFlags);

        /// <summary>
        /// Return a impersonate structure used to impersonation of locale user 
        /// </summary>
        public static Impersonation? getNetworkImpersonationRights(string userPath,string? impUserName, string? impPassword, string? networkUserName, string? networkPassword, out int ErrorCode)
        {
            // ErrorCode ends as NETWORKAUTH if either step fails, and zero otherwise. The returned
            // object is null when impersonation was not requested or failed.
            ErrorCode = 0;
            Impersonation? objIMpersonate =  null;
            string impUserDomain = "";

            if (impUserName != null && impPassword != null)
            {
                GlobalFuntions.WriteLog("Performing impersonation of user: " + impUserName);
                var index = 0;

                try
                {
                    index = impUserName.IndexOf('\\');
                    if(index != -1)
                    {
                        impUserDomain = impUserName.Split('\\')[0];
                        impUserName = impUserName.Split('\\')[1];
                    }                    
                }catch { }

                try
                {
                    // On success, the thread keeps running as this account until the returned
                    // object is disposed, so the network connection below is made under that
                    // account.
                    objIMpersonate = new Impersonation(impUserDomain, impUserName, impPassword);
                }
                catch (System.Security.SecurityException ex)
                {
                    ErrorCode = ErrorCodes.NETWORKAUTH;
                    GlobalFuntions.WriteError(ErrorCode.ToString(), "Error in impersonation of user " + impUserName + ": " + ex.Message);
                }
            }

            if (networkUserName != null && networkPassword != null)
            {
                GlobalFuntions.WriteLog("Network authentication ...");

                NETRESOURCE myNetResource = new NETRESOURCE();
                myNetResource.dwType = ResourceType.RESOURCETYPE_ANY;
                myNetResource.lpLocalName = null;			        
                // Drops the last character, expected to be a trailing slash: "\\server\share\"
                // becomes "\\server\share". An empty userPath makes Remove throw.
                myNetResource.lpRemoteName = userPath.Remove(userPath.Length-1); // Rimuove lo slash
                myNetResource.lpProvider = null;


                // A null local name connects without mapping a drive letter, and flags 0 mean the
                // connection is not remembered for later sessions.
                int nResult = WNetAddConnection2(myNetResource, networkPassword, networkUserName, 0);
                if (nResult != 0)
                {
                    ErrorCode = ErrorCodes.NETWORKAUTH;
                    GlobalFuntions.WriteError(ErrorCode.ToString(), "Error in network authentication to " + myNetResource.lpRemoteName+ ": " + nResult.ToString());
                }
                else
                {
                    GlobalFuntions.WriteLog("Network authentication done correctly");
                }
            }
            return objIMpersonate;
        }


    }
}
