/*
 * Restores a virtual machine's disks from a root path, which may be a network share. DoRestore
 * first checks the parameters. ControlRestorePath then sets up impersonation and the network
 * connection and checks that the path exists. After that the abort flag is checked, and only then
 * does the full restore run. The Impersonation created by ControlRestorePath stays active for the
 * whole restore and is disposed in DoRestore's finally block, so these calls must run in this
 * order.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;


namespace RalraVel
{    
    public class RestoreManager
    {
        private string _RestoreRootPath;
        private APIClient _apiClient;
        private ApiTicket _ticket;
        private SSHClient _sshClient;
        private string _RestoreType;
        private string _VmRestoreName;
        private string _Node;
        private List<VirtualMachieDisk> _Disks;

        private string? _ImperonationUsername;
        private string? _ImperonationPassword;
        private string? _NetWorkUsername;
        private string? _NetWorkPassword;
        /// <summary>
        /// Set by ControlRestorePath and disposed by DoRestore. It is null when no impersonation
        /// was requested or the impersonation failed.
        /// </summary>
        private Impersonation? _objImp;

        public RestoreManager(APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string node, string VmRestoreName, List<VirtualMachieDisk> Disks, string RestoreType, 
                              string RestoreRootPath, string? ImperonationUsername, string? ImperonationPassword, string? NetWorkUsername, string? NetWorkPassword) {
            _Disks = Disks;
            _apiClient = ApiClient;
            _ticket = Ticket;
            _sshClient = SshClient;
            _Node= node;
            _RestoreType = RestoreType;
            _VmRestoreName = VmRestoreName;
            _RestoreRootPath = RestoreRootPath;
            _ImperonationUsername  = ImperonationUsername; 
            _ImperonationPassword = ImperonationPassword;
            _NetWorkUsername = NetWorkUsername;
            _NetWorkPassword = NetWorkPassword;
        }

        public bool ControlRestorePath(out int ErrorCode)
        {
            ErrorCode = 0;
            if (_RestoreRootPath != null)
            {
                // This runs before the existence check so that a share reachable only with these
                // credentials can be found.
                _objImp = NetworkUtility.getNetworkImpersonationRights(_RestoreRootPath, _ImperonationUsername, _ImperonationPassword, _NetWorkUsername, _NetWorkPassword, out ErrorCode);

                // A failed impersonation or connection skips the existence check, and its error
                // code is returned unchanged.
                if (ErrorCode == 0)
                {
                    if (!Path.Exists(_RestoreRootPath))
                    {
                        ErrorCode = ErrorCodes.SOURCEPATH; //Directory doesn't exist
                    }
                }
            }else
            {
                ErrorCode = ErrorCodes.SOURCEPATH; //Directory doesn't exist
            }

            // Returns true only when ErrorCode is still zero.
            return ErrorCode == 0;
        }
        //Return null if is all ok
        public string? DoRestore()
        {
            string? sResult = null;
            try
            {
                // These fields are checked for null at run time even though the constructor's
                // parameter types are non-nullable.
                if (_Node == null || _VmRestoreName == null || _RestoreType == null || _RestoreRootPath == null)
                {
                    GlobalFuntions.WriteError(ErrorCodes.PARAMNOTCORRECT.ToString(), "Missing restore parameters");
                    sResult = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.PARAMNOTCORRECT);
                }else
                {
                    //Controllo integrità
                    int ErrorCode;
                    if (!ControlRestorePath(out ErrorCode))
                    {
                        GlobalFuntions.WriteError(ErrorCode.ToString(), $"Restore path doesn't exist");
                        sResult = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCode);
                    }
                    else
                    {                    
                        // This check comes after the path setup, so an abort reply still passes
                        // through the finally block that disposes the impersonation.
                        sResult = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM); //Aborted by user
                        if (sResult == null)
                        {
                            //FULL
                            if (_RestoreType == BackupTypes.Full)
                            {
                                FullRestore objFull = new FullRestore(_apiClient, _ticket, _sshClient, _Node, _VmRestoreName, _Disks, _RestoreRootPath );
                                sResult = objFull.MakeRestore();
                            }
                        }
                    }
                }
            }
            finally
            {
                // The impersonation is released on every path, exceptions included.
                try
                {
                    // Errors from Dispose are swallowed so they cannot replace the restore result
                    // or an exception that is already propagating.
                    if(_objImp != null )
                    {
                        _objImp.Dispose();
                    }
                }catch { }
            }


            return sResult;
        }

       

        
    }

   
}
