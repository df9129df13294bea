/*
 * Recreates a virtual machine from a backup folder. MakeRestore checks that every listed disk file
 * exists, creates a new VM through the API from the saved configuration file, then gives each disk
 * a new volume name, uploads it over SSH and attaches it to the VM. Disks for "local-lvm" get
 * their volume created and attached first; the file is uploaded to /tmp and then written raw into
 * the volume. Disks for other storage go into the storage's images/<vmid> folder and are attached
 * after the upload. The first error or abort ends the loop and becomes the reply; a success reply
 * carries the new VM id.
 */
using System.Net.Sockets;

namespace RalraVel;

public class FullRestore
{
    /// <summary>
    /// Folder holding the backed-up disk files and the VM configuration file.
    /// </summary>
    private string _RestoreRootPath;
    private APIClient _apiClient;
    private ApiTicket _ticket;
    private SSHClient _sshClient;
    private string _VmRestoreName;
    private string _Node;
    /// <summary>
    /// Set in MakeRestore to the configuration file inside the restore folder.
    /// </summary>
    private string _RestoreVMConfiFilePath;
    /// <summary>
    /// The list entries are changed during the restore: NewDiskName and NewDiskSize are written
    /// into each disk that is processed.
    /// </summary>
    private List<VirtualMachieDisk> _Disks;    

    /// <summary>
    /// Returns null when every disk file is present in the restore folder, or NODISKFILE at the
    /// first missing one.
    /// </summary>
    private int? CheckDisks()
    {
        int? result = null;
        
        foreach (VirtualMachieDisk d in this._Disks)
        {
            if (!File.Exists(Path.Combine(this._RestoreRootPath, d.name)))
            {
                result = ErrorCodes.NODISKFILE;
                break;
            }
        }
        return result;
    }

    public FullRestore(APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string node, string VmRestoreName,  List<VirtualMachieDisk> Disks, string RestoreRootPath)
    {
        this._Disks = Disks;
        this._apiClient = ApiClient;
        this._ticket = Ticket;
        this._sshClient = SshClient;
        this._Node = node;
        this._VmRestoreName = VmRestoreName;
        this._RestoreRootPath = RestoreRootPath;
        this._RestoreVMConfiFilePath = "";
    }

    public string MakeRestore()
    {

        string responseJSON = null;
        // An empty list replies NODISKS before any file check or VM creation.
        if (this._Disks.Count > 0)
        {
            GlobalVars.log.WriteLog("Checking virtual machine files");

            this._RestoreVMConfiFilePath = Path.Combine(this._RestoreRootPath, GlobalConstants.VirtaulMachineConfigFileName);

            PipeManager.SendOperationStatus(Operation.REVM, this._Node, null, status: InfoStatusCodes.CHECKVMFILE);

            int? checkDiskResult = CheckDisks();
            if (checkDiskResult == null)
            {
                PipeManager.SendOperationStatus(Operation.REVM, this._Node, null, status: InfoStatusCodes.CHECKVMDISKS);
                // Abort check before the VM is created.
                responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                if (responseJSON == null)
                {

                    string exitStatus = "";
                    // A positive id means the VM was created. exitStatus receives the API message
                    // and is reused by the attach calls below.
                    int newVMId = VirtualMacineOperations.CreateVirtualMachine(this._Node, this._VmRestoreName,  this._Disks, this._RestoreVMConfiFilePath, ref exitStatus, this._apiClient, this._ticket);
                    if (newVMId > 0)
                    {



                        // Disk index used in new names. It increases only after a disk finishes,
                        // so names follow list order: disk-0, disk-1 and so on.
                        int kDisk = 0;
                        foreach (VirtualMachieDisk d in this._Disks)
                        {
                            // Abort is checked before each disk. An abort reply ends the loop
                            // through the check at the bottom.
                            responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                            if (responseJSON == null)
                            {
                                long lfileBytes = 0;
                                double lUploadTime = 0;
                                string lRestoreDiskPath = null;


                                string lSourcefile = Path.Combine(this._RestoreRootPath, d.name);
                                // For new VM 105 and index 0 the name is "vm-105-disk-0", and
                                // "vm-105-disk-0.qcow2" when the format is qcow2.
                                d.NewDiskName = "vm-" + newVMId.ToString() + "-disk-" + kDisk.ToString();
                                if (d.format == "qcow2")
                                {
                                    d.NewDiskName = d.NewDiskName + ".qcow2";
                                }

                                string lRestoreStorage = null;
                                string lRestoreDiskPathAPIMessage;
                                string hAPIMessage = null;
                                bool islocalLvmrestore = d.StorageToRestore == "local-lvm";

                                string lConfig = "";
                                // The first comma-separated item is skipped and every later
                                // key=value item is kept in order. "x,size=32G,cache=none" gives
                                // lConfig ",size=32G,cache=none" and NewDiskSize "32G". Items
                                // without "=" are dropped.
                                String[] s = d.info.Split(",");
                                for (int i = 1; i < s.Length; i++)
                                {
                                    String[] keyValue = s[i].Split("=");
                                    if (keyValue.Length > 1)
                                    {
                                        if (keyValue[0] == "size")
                                        {
                                            d.NewDiskSize = keyValue[1];
                                        }
                                        lConfig = lConfig + "," + s[i];
                                    }
                                }


                                if (islocalLvmrestore)
                                {
                                    lRestoreDiskPath = "/tmp/" + d.NewDiskName;
                                    GlobalFuntions.WriteLog("Creating volume disk [LVM]" + d.NewDiskName);
                                    // Returns the volume text to attach, or null on failure. The
                                    // saved options are appended to it before the disk is
                                    // attached.
                                    hAPIMessage = VirtualMacineOperations.CreateLvmDisk(this._Node, d.StorageToRestore, newVMId, d,  this._apiClient, this._ticket);
                                    if (hAPIMessage != null)
                                    {
                                        hAPIMessage = hAPIMessage + lConfig;
                                        // On LVM the disk is attached before the upload, because
                                        // the raw write below needs the volume to exist.
                                        if (!VirtualMacineOperations.AddDiskToVM(this._Node, newVMId, d.name, hAPIMessage, ref exitStatus, this._apiClient, this._ticket))
                                        {
                                            responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.ADDINGDISK);
                                            GlobalFuntions.WriteError(ErrorCodes.ADDINGDISK.ToString(), "Error adding disk to vm:" + exitStatus);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // No break here. The null message leads to the else branch
                                        // below, which sets the same error, and the loop ends at
                                        // the bottom check.
                                        GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), "Error Creating volume disk [LVM]");
                                        responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.UPLOADDISK);
                                    }
                                }
                                else
                                {
                                    // For storage path "/var/lib/vz" and VM 105 the file goes to
                                    // "/var/lib/vz/images/105/vm-105-disk-0.qcow2". It is attached
                                    // as "<storage>:105/vm-105-disk-0.qcow2" plus the saved
                                    // options.
                                    lRestoreStorage = d.PathToRestore + "/images/" + newVMId.ToString() + "/";
                                    lRestoreDiskPath = d.PathToRestore + "/images/" + newVMId.ToString() + "/" + d.NewDiskName;
                                    lRestoreDiskPathAPIMessage = d.StorageToRestore + ":" + newVMId.ToString() + "/" + d.NewDiskName;
                                    hAPIMessage = lRestoreDiskPathAPIMessage + lConfig;
                                }

                                if (hAPIMessage != null)
                                {
                                    GlobalFuntions.WriteLog("Starting uploading disk " + d.info + " to " + lRestoreDiskPath);
                                    PipeManager.SendOperationStatus(Operation.REVM, this._Node, newVMId.ToString(), lRestoreDiskPath, status: InfoStatusCodes.STARTUPDISK);
                                    // When an upload fails, the abort check comes first, so an
                                    // abort reply wins over UPLOADDISK.
                                    if (!this._sshClient.UploadFile(this._Node, newVMId, lSourcefile, lRestoreDiskPath, lRestoreStorage, ref lfileBytes, ref lUploadTime))
                                    {
                                        responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                                        if (responseJSON == null)
                                        {
                                            responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.UPLOADDISK);
                                            GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), "Error during uploading disk");
                                        }

                                    }

                                    if (responseJSON == null)
                                    {
                                        if (islocalLvmrestore)
                                        {
                                            // Writes the file uploaded to /tmp into the LVM
                                            // volume, using the uploaded byte count.
                                            if (!this._sshClient.WriteRAWToLVM(this._Node, newVMId, lRestoreDiskPath, d.NewDiskName, lfileBytes, "pve"))
                                            {
                                                responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.UPLOADDISK);
                                                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), "Error during dd disk");
                                            }
                                        }
                                    }

                                    // Any error or abort from the upload or raw write ends the
                                    // loop before progress is recorded.
                                    if (responseJSON != null)
                                    {
                                        break;
                                    }


                                    PipeManager.SendUploadCompleted(lSourcefile, d.path, lfileBytes);

                                    // Shared upload counter. If Total was 2, this file is stored
                                    // as File3 and Total becomes 3.
                                    int lNumUplodaed = GlobalFuntions.ReadInfo("UploadedFiles", "Total", 0);
                                    lNumUplodaed++;
                                    GlobalFuntions.WriteInfo("UploadedFiles", "Total", lNumUplodaed.ToString());
                                    GlobalFuntions.WriteInfo("UploadedFiles", "File" + lNumUplodaed.ToString(), lSourcefile + "|" + lfileBytes + "|" + this._VmRestoreName);
                                    GlobalFuntions.WriteFileDownloadStat(lNumUplodaed, lUploadTime, lfileBytes, lSourcefile);
                                    // Disks not on LVM are attached only after their file is in
                                    // place.
                                    if (!islocalLvmrestore)
                                    {
                                        GlobalFuntions.WriteLog("Adding disk " + hAPIMessage + " to " + newVMId.ToString() + " VM");
                                        if (!VirtualMacineOperations.AddDiskToVM(this._Node, newVMId, d.name, hAPIMessage, ref exitStatus, this._apiClient, this._ticket))
                                        {
                                            responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.ADDINGDISK);
                                            GlobalFuntions.WriteError(ErrorCodes.ADDINGDISK.ToString(), "Error adding disk to vm:" + exitStatus);
                                            break;
                                        }
                                    }



                                }
                                else
                                {
                                    GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), "Error Creating volume disk [LVM]");
                                    responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.UPLOADDISK);
                                }
                            }
                            // Ends the disk loop on an abort found at the top or on an error set
                            // in the LVM branch.
                            if (responseJSON != null)
                            {
                                break;
                            }

                            kDisk = kDisk + 1;
                        }

                        // No reply yet means every disk was restored, and the reply carries the
                        // new VM id.
                        if (responseJSON == null)
                        {
                            responseJSON = JSONManager.PrepareDataToSend(Operation.REVM, this._Node, newVMId.ToString(), null, null, null);
                            GlobalFuntions.WriteLog("Restore completed successfully");
                        }
                    }
                    else
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.CREATEVM);
                        GlobalFuntions.WriteError(ErrorCodes.CREATEVM.ToString(), "Error during creation of vritual machine");
                    }
                }
            }
            else
            {
                // The error code from the missing disk file is logged and returned as the reply.
                int result = (int)checkDiskResult;
                GlobalFuntions.WriteError(result.ToString(), "");
                responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, result);
            }
        }
        else
        {
            // Reached when the disk list is empty.
            responseJSON = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.NODISKS);
            GlobalFuntions.WriteError(ErrorCodes.NODISKS.ToString(), "Virtual Machine not have disk to restore");
        }
        return responseJSON;
    }

}
