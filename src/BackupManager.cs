/*
 * Prepares a numbered slot folder for one virtual machine backup under a destination root, then
 * hands the copy to FullBackup, IncremetalBackup or DifferentialBackup. DoBackup checks for a user
 * abort, validates its inputs, opens network impersonation and confirms the root exists before it
 * calls MakeBackupFiles. MakeBackupFiles reads or creates a per-VM INI file to choose the slot
 * number and moves any folder already holding that number aside. The slot number in _backupCount
 * and the moved-aside path in _disasterCopyPath are then passed to the backup class, which writes
 * its result back into the same INI file. The impersonation handle is disposed in a finally block.
 */
namespace RalraVel;

internal class BackupManager
{
    private string _DestinationRootPath;
    /// <summary>
    /// The constructor always overwrites this with its argument, so it is -1 only when the caller
    /// passes -1, which DoBackup treats as a missing parameter.
    /// </summary>
    private int _MaxCopies = -1;
    /// <summary>
    /// Slot number of this run, starting at 1. Formatted as "000" it names both the slot folder and
    /// the INI section, so slot 3 becomes "003".
    /// </summary>
    private int _backupCount;
    /// <summary>
    /// Starts as "" and is replaced through the out argument of MakeBackupFiles. It is null when no
    /// folder held the slot, and otherwise the "_dc" path the old folder was moved to.
    /// </summary>
    private string _disasterCopyPath;
    private APIClient _apiClient;
    private ApiTicket _ticket;
    private SSHClient _sshClient;
    private string _backupType;
    private string _Vmid;
    private string _Node;
    private bool _makesnapshot;
    private string[] _lsdisks;

    private string _ImperonationUsername;
    private string _ImperonationPassword;
    private string _NetWorkUsername;
    private string _NetWorkPassword;
    private Impersonation _objImp;

    /// <summary>
    /// Only stores the inputs and does no I/O. The slot number stays 1 until MakeBackupFiles reads
    /// the INI file.
    /// </summary>
    public BackupManager(string BackupType, int MaxCopies, APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string nodeId, string VmID, string[] lsdisks, string DestinationPath, bool makesnapshot,string ImperonationUsername,string ImperonationPassword,string NetWorkUsername,string NetWorkPassword)
    {
        this._DestinationRootPath = DestinationPath;
        this._MaxCopies = MaxCopies;
        this._apiClient = ApiClient;
        this._sshClient = SshClient;
        this._backupType = BackupType;
        this._ticket = Ticket;
        this._Vmid = VmID;
        this._Node = nodeId;
        this._backupCount = 1;
        this._disasterCopyPath = "";
        this._makesnapshot = makesnapshot;
        this._lsdisks = lsdisks;
        this._ImperonationUsername = ImperonationUsername;
        this._ImperonationPassword = ImperonationPassword;
        this._NetWorkUsername = NetWorkUsername;
        this._NetWorkPassword = NetWorkPassword;
    }

    /// <summary>
    /// Returns true only when an empty slot folder exists at backupPath. Steps: test that the root
    /// is writable; create &lt;root&gt;/&lt;vmid&gt;; read or create its INI file to pick
    /// _backupCount; then create &lt;root&gt;/&lt;vmid&gt;/&lt;slot&gt;. If that slot folder
    /// already exists, it is first renamed to the first free "_dcN" name. On any failure ErrorCode
    /// holds the reason, and backupPath may be null or point at the per-VM folder.
    /// </summary>
    private bool MakeBackupFiles(out string backupPath, out string disasterCopyPath, out string BackupConfigFile, out int ErrorCode)
    {
        bool terminated = false;


        backupPath = null;
        disasterCopyPath = null;
        BackupConfigFile = null;
        ErrorCode = 0;

        // DoBackup has already done the impersonation, which a network share may need.
        ErrorCode = GlobalFuntions.TryToWritePath(this._DestinationRootPath);

        // A non-zero code from the write test skips all folder work. terminated stays false and
        // the outputs stay null.
        if (ErrorCode==0) {
            try
            {
                // At this point backupPath is the per-VM folder. It is narrowed to the slot folder
                // further down, once the slot number is known.
                backupPath = Path.Combine(this._DestinationRootPath, this._Vmid);
                BackupConfigFile = Path.Combine(this._DestinationRootPath, this._Vmid, GlobalConstants.BackuopInfoFileName);
                if (!Directory.Exists(backupPath))
                {
                    GlobalFuntions.WriteLog("Creating " + backupPath + " folder");
                    Directory.CreateDirectory(backupPath);
                    terminated = true;
                }

                if (System.IO.File.Exists(BackupConfigFile))
                {
                    GlobalFuntions.WriteLog("File " + BackupConfigFile + " exist");

                    IniFile iniFile = new IniFile(BackupConfigFile, true);

                    string existingBackupType = iniFile.IniReadValue("CONFIG", "Type", "");
                    string existingMaxCopies = iniFile.IniReadValue("CONFIG", "MaxCopies", "");
                    GlobalFuntions.WriteLog("Check backup configuration file");
                    // The stored settings are compared only when both keys hold a value. A file
                    // missing either key is rewritten as if new, and the run starts again at slot
                    // 1.
                    if ((existingBackupType != "" ) && (existingMaxCopies !="")) {
                        // Parse throws on non-numeric text. The catch below turns that into
                        // CREATEPATHFILE.
                        int emc = Int32.Parse(existingMaxCopies);

                        // Both the type and the copy limit must equal the stored ones. A change to
                        // either fails the run instead of adding to a set made with other
                        // settings.
                        if (_backupType == existingBackupType && _MaxCopies == emc)
                        {
                            int lastLBackup = 1;
                            // Last is stored in "000" form, so "002" parses to 2. A missing key
                            // reads as "0", and text that does not parse gives slot 1.
                            if (Int32.TryParse(iniFile.IniReadValue("CONFIG", "Last", "0"), out lastLBackup))
                            {
                                // The slot wraps back to 1 once Last reaches the limit. With
                                // MaxCopies 3: Last 1 gives 2, Last 2 gives 3, and Last 3 gives 1,
                                // because 3 > 3 is false.
                                if (lastLBackup > 0 && _MaxCopies > lastLBackup)
                                {
                                    this._backupCount = lastLBackup + 1;
                                }
                                else
                                {
                                    this._backupCount = 1;
                                }
                            }
                            else
                            {
                                this._backupCount = 1;
                            }

                            terminated = true;
                        }
                        else
                        {
                            // Nothing on disk is changed on this path. ErrorCode carries the
                            // failure to DoBackup.
                            GlobalFuntions.WriteError(ErrorCodes.CREATEPATHFILE.ToString(), "The existing backup is different from the requested one");
                            ErrorCode = ErrorCodes.CREATEPATHFILE;
                            terminated = false;
                        }

                    } else
                    {
                        // This rewrites the four identity keys in the existing file. Last is left
                        // as stored; FullBackup overwrites it after a successful run.
                        this._backupCount = 1;
                        iniFile.IniWriteValue("CONFIG", "Node", this._Node);
                        iniFile.IniWriteValue("CONFIG", "VMid", this._Vmid);
                        iniFile.IniWriteValue("CONFIG", "Type", this._backupType);
                        iniFile.IniWriteValue("CONFIG", "MaxCopies", this._MaxCopies.ToString());
                        terminated = true;
                    }


                } else
                {
                    // First run for this VM. The INI file is created with its identity keys, and
                    // the run uses slot 1.
                    _backupCount = 1;
                    IniFile iniFile = new IniFile(BackupConfigFile, true);
                    iniFile.IniWriteValue("CONFIG", "Node", this._Node);
                    iniFile.IniWriteValue("CONFIG", "VMid", this._Vmid);
                    iniFile.IniWriteValue("CONFIG", "Type", this._backupType);
                    iniFile.IniWriteValue("CONFIG", "MaxCopies", this._MaxCopies.ToString());
                    terminated = true;
                }
            }
            catch (Exception ex) {
                GlobalFuntions.WriteError(ErrorCodes.CREATEPATHFILE.ToString(), "MakeBackupFiles EX: " + ex.Message);

                ErrorCode = ErrorCodes.CREATEPATHFILE;
                terminated = false;
                backupPath = null;
            }
        }


        if (terminated)
        {
            // For example, slot 3 gives "<root>/<vmid>/003".
            backupPath = Path.Combine(backupPath, this._backupCount.ToString("000"));
            GlobalFuntions.WriteLog("Creating " +  backupPath + " folder");

            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            } else
            {
                // The first assignment is replaced inside the loop. Names are tried from "_dc0"
                // upward, so if "003_dc0" exists the old folder goes to "003_dc1".
                disasterCopyPath = backupPath + "_dc";
                int newCopy = 0;
                do
                {
                    disasterCopyPath = backupPath + "_dc" + newCopy.ToString();
                    newCopy++;
                } while (Directory.Exists(disasterCopyPath));

                // The previous copy in this slot is kept under the "_dc" name. FullBackup deletes
                // it after a success, and on failure it moves it back.
                Directory.Move(backupPath, disasterCopyPath);

                Directory.CreateDirectory(backupPath);
            }

            // This last check turns a folder that still does not exist into CREATEPATHFILE.
            if (!Directory.Exists(backupPath))
            {
                GlobalFuntions.WriteError(ErrorCodes.CREATEPATHFILE.ToString(), "Error during destination path creation");
                ErrorCode = ErrorCodes.CREATEPATHFILE;
                terminated = false;
            }
        }


        return terminated;
    }

    /// <summary>
    /// Returns the JSON reply: an abort reply, an error reply, or the reply of the backup class
    /// that ran. For a slot above 1 with a type other than the three handled, no class runs and the
    /// reply stays null.
    /// </summary>
    public string DoBackup()
    {
        String responseJSON = null;
        String backupPath = null;
        String BackupConfigFile = null;
        try
        {
            // A non-null result means the user aborted, and it becomes the reply. The same check
            // is repeated before any folders are created.
            responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
            if (responseJSON == null)
            {
                // Required inputs. A MaxCopies of -1 counts as missing.
                if (this._DestinationRootPath == null || this._Vmid == null || this._Node == null || this._backupType == null || this._MaxCopies == -1)
                {
                    responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.PARAMNOTCORRECT);
                    GlobalFuntions.WriteError(ErrorCodes.PARAMNOTCORRECT.ToString(), "Invalid backup parameters");
                }
                else
                {
                    PipeManager.SendOperationStatus(Operation.BKVM, status: InfoStatusCodes.CHECKDESTPATH);
                    // Impersonation comes first because a network share may be unreadable until it
                    // succeeds. The handle is kept in a field so it can be disposed after the copy.
                    _objImp = NetworkUtility.getNetworkImpersonationRights(_DestinationRootPath, this._ImperonationUsername, this._ImperonationPassword, this._NetWorkUsername, this._NetWorkPassword, out int impersonationError);
                    GlobalFuntions.WriteLog("Check if destination path " + this._DestinationRootPath+ " exists ");
                    // A non-zero impersonation error code is sent back as the error reply as it
                    // is.
                    if (impersonationError != 0)
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, impersonationError);
                    }
                    else if (!System.IO.Path.Exists(this._DestinationRootPath))
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DESTPATHNOTEXIST);
                        GlobalFuntions.WriteError(ErrorCodes.DESTPATHNOTEXIST.ToString(), "Backup path doesn't exists");
                    }
                    else
                    {
                        responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                        if (responseJSON == null)
                        {
                            PipeManager.SendOperationStatus(Operation.BKVM, status: InfoStatusCodes.MAKEDESTPATH);
                            GlobalFuntions.WriteLog("Making destination path ");
                            // Passing the field itself as the out argument stores the "_dc" path
                            // where the backup constructors below read it.
                            if (!MakeBackupFiles(out backupPath, out _disasterCopyPath, out BackupConfigFile, out int tmpError))
                            {
                                responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, tmpError);
                                GlobalFuntions.WriteError(tmpError.ToString(), "Failed during backup path and files creation");
                            }
                            else if (backupPath != null && BackupConfigFile != null)
                            {
                                GlobalFuntions.WriteStatusInfo("BackupNumber", this._backupCount.ToString());
                                // Slot 1 always runs a full backup whatever type was requested, so
                                // each cycle that wraps back to 1 starts from a full copy.
                                if (this._backupCount == 1)
                                {
                                    PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, null,InfoStatusCodes.STARTFULLBACKUP);
                                    GlobalFuntions.WriteLog("Try to Make full backup of " + this._Node + "/" + this._Vmid + " to " + this._DestinationRootPath);
                                    FullBackup operation = new FullBackup(this._backupCount, this._apiClient, this._ticket, this._sshClient, this._Node, this._Vmid, this._lsdisks, BackupConfigFile, this._DestinationRootPath, this._disasterCopyPath, this._makesnapshot);
                                    responseJSON = operation.MakeBackup(backupPath);
                                }
                                else
                                {
                                    // MakeBackupFiles has already created this folder, and
                                    // CreateDirectory does nothing for a folder that exists.
                                    Directory.CreateDirectory(backupPath);
                                    if (this._backupType == BackupTypes.Full)
                                    {
                                        PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, null,InfoStatusCodes.STARTFULLBACKUP);
                                        GlobalFuntions.WriteLog("Try to Make full backup of " + this._Node + "/" + this._Vmid + " to " + this._DestinationRootPath);
                                        FullBackup operation = new FullBackup(this._backupCount, this._apiClient, this._ticket, this._sshClient, this._Node, this._Vmid, this._lsdisks, BackupConfigFile, this._DestinationRootPath, this._disasterCopyPath, this._makesnapshot);
                                        responseJSON = operation.MakeBackup(backupPath);
                                    }
                                    else if (this._backupType == BackupTypes.Incremental)
                                    {
                                        GlobalFuntions.WriteLog("Try to Make Incremental backup of " + this._Node + "/" + this._Vmid + " to " + this._DestinationRootPath);
                                        IncremetalBackup objIncremetalBackup = new IncremetalBackup(this._backupCount, this._apiClient, this._ticket, this._sshClient, this._Node, this._Vmid,this._lsdisks, BackupConfigFile, this._DestinationRootPath, this._disasterCopyPath, this._makesnapshot);
                                        responseJSON = objIncremetalBackup.MakeBackup(backupPath);
                                    }
                                    else if (this._backupType == BackupTypes.Differential)
                                    {
                                        GlobalFuntions.WriteLog("Try to Make Differential backup of " + this._Node + "/" + this._Vmid + " to " + this._DestinationRootPath);
                                        // No snapshot flag is passed here. DifferentialBackup
                                        // always runs its inner backup with snapshots off.
                                        DifferentialBackup objDifferentialBackup = new DifferentialBackup(this._backupCount, this._apiClient, this._ticket, this._sshClient, this._Node, this._Vmid, this._lsdisks, BackupConfigFile, this._DestinationRootPath, this._disasterCopyPath);

                                        responseJSON = objDifferentialBackup.MakeBackup(backupPath);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            try
            {
                // Impersonation is released on every path, including errors and exceptions.
                // Exceptions from Dispose are ignored so they cannot replace the reply.
                if (_objImp!=null)
                {
                    _objImp.Dispose();
                }
            }
            catch { }
        }
        // When impersonation fails, the reply set above is returned after the handle is disposed.
        return responseJSON;
    }
}
