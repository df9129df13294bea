/*
 * Static helpers that drive a virtualization API and an SSH client for backup and restore.
 * Snapshot creation quiesces the guest first: it freezes through the guest agent when one is
 * configured and suspends the VM otherwise, then undoes whichever step worked. Methods that start
 * server tasks (snapshot, snapshot removal, VM creation, disk attach) block on
 * WaitForTaskCompletion. They report failure as null, false or 0 instead of throwing.
 * CreateVirtualMachine rebuilds a create request from a saved configuration file, leaving out
 * identity keys and disk slots. CreateLvmDisk and AddDiskToVM build and send the requests that
 * create and attach disks.
 */
using nsoftware.IPWorks;
using System;
using System.Collections.Generic;
using System.IO;

namespace RalraVel
{
    /// <summary>
    /// Holds no state; every call gets its client and ticket as arguments.
    /// </summary>
    public class VirtualMacineOperations
    {
        /// <summary>
        /// Returns the snapshot name, or null if the snapshot task could not be started or did not
        /// finish successfully. warningcode keeps only the last warning set during the call.
        /// </summary>
        public static string MakeSnapShot(string node, string vmid, string ostype, bool agentInstalled, APIClient apiClient, SSHClient sshclient, ApiTicket ticket, ref int warningcode)
        {
            // The name comes from local time to the second, so two calls within the same second
            // produce the same name.
            string snapShotName = "ib-snapshot-" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            bool freezeok = false;
            bool suspendsuccess = false;
            if(agentInstalled == true)
            {
                GlobalFuntions.WriteLog("Send Freeze CMD");
                PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.FREEZE, null, null, null);
                if (!sshclient.SendFreezeCMD(vmid))
                {
                    warningcode = WarningCodes.NOVMFREEZE;
                }
                else
                {
                    freezeok= true;
                }
            }
            else
            {
                PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.FREEZE, null, null, null);
                GlobalFuntions.WriteLog("Suspend Virtual Machine");
                // The false argument suspends the VM; the resume call below passes true.
                if (!sshclient.SendSuspendResume(vmid, false))
                {
                    PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.FREEZE, null, null, null);
                    warningcode = WarningCodes.NOVMFREEZE;
                }
                else
                {
                    suspendsuccess = true;
                }
            }

            PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.CREATEVMSNAPSHOT, 1, null, null);
            string snaptask = apiClient.MakeSnaphot(node, vmid, snapShotName, false, ticket);
            string ExitStatus = "";
            bool bOk = false;
            // A null task id means the request was not accepted, so there is nothing to wait for
            // and bOk stays false.
            if(snaptask!= null)
            {
                bOk = apiClient.WaitForTaskCompletion(Operation.CREATESNAP, snaptask, node, ticket, ref ExitStatus);
            }
            if (bOk == true)
            {
                PipeManager.SendOperationStatus(Operation.CREATESNAP, node, vmid, null, InfoStatusCodes.CREATEVMSNAPSHOT, 100, null, null);
            }
            else
            {
                // Null tells MakeBackup that the snapshot failed.
                snapShotName = null;
            }
            // Thaw and resume run whatever the snapshot outcome was, so a quiesced guest is always
            // released. They run only if the matching quiesce step succeeded.
            if(freezeok == true)
            {
                PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.THAW, null, null, null);
                GlobalFuntions.WriteLog("Send FreezeThaw CMD");
                if (!sshclient.SendFrezeThawCMD(vmid))
                {
                    warningcode = WarningCodes.NOVMUNFREEZE;
                }
            }
            if (suspendsuccess == true)
            {
                GlobalFuntions.WriteLog("Resume Virtual Machine");
                if (!sshclient.SendSuspendResume(vmid, true))
                {
                    PipeManager.SendOperationStatus(Operation.BKVM, node, vmid, null, InfoStatusCodes.FREEZE, null, null, null);
                    // A failed resume is reported with the same NOVMFREEZE code and FREEZE status
                    // as a failed suspend.
                    warningcode = WarningCodes.NOVMFREEZE;
                }
            }
            return snapShotName;
        }

        /// <summary>
        /// Returns true only when the removal task was accepted and then finished successfully.
        /// </summary>
        public static bool RemoveSnapShot(string node, string vm, string snapName, APIClient apiClient, ApiTicket ticket)
        {
            bool bOk = false;
            string removeTask = apiClient.RemoveSnapshot(node, vm, snapName, ticket);
            PipeManager.SendOperationStatus(Operation.BKVM, node, vm, null, InfoStatusCodes.REMOVESNAPSHOT, 1, null, null);
            string ExitStatus = "";
            // Short-circuit evaluation means WaitForTaskCompletion is called only when a task id
            // was returned.
            if (removeTask != null && apiClient.WaitForTaskCompletion(Operation.REMOVESNAP, removeTask, node, ticket, ref ExitStatus))
            {
                PipeManager.SendOperationStatus(Operation.BKVM, node, vm, null, InfoStatusCodes.REMOVESNAPSHOT, 100, null, null);
                bOk = true;
            }
            return bOk;
        }

        /// <summary>
        /// Returns the raw configuration JSON after writing it into path. Any exception, including
        /// one from the file write (for example, a missing folder), turns the result into null.
        /// </summary>
        public static string SaveVirtualMachineConfig(string node, string vm, APIClient apiClient, ApiTicket ticket,
            string path)
        {
            string ret = null;
            try 
            {
                ret = apiClient.GetVirtualMachineConfig(node, vm, ticket);
                if (ret != null)
                {
                    File.WriteAllText(Path.Combine(path, GlobalConstants.VirtaulMachineConfigFileName), ret);
                }
            }
            catch (Exception)
            {
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Unlike the status call below, exceptions here are swallowed without logging and give
        /// null.
        /// </summary>
        public static string GetVirtualMachineConfig(string node, string vm, APIClient apiClient, ApiTicket ticket)
        {
            string ret = null;
            try
            {
                ret = apiClient.GetVirtualMachineConfig(node, vm, ticket);
            }
            catch (Exception)
            {
            }
            return ret;
        }
        /// <summary>
        /// Exceptions are logged with their message and give null.
        /// </summary>
        public static string GetVirtualMachineStatus(string node, string vm, APIClient apiClient, ApiTicket ticket)
        {
            string ret = null;
            try
            {
                ret = apiClient.GetVirtualMachineStatus(node, vm, ticket);
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Get virtual machine status failed EX: " + ex.Message);
            }
            return ret;
        }


        /// <summary>
        /// Maps $.data.ostype to a group: the listed Windows versions become GRPWindows, the two
        /// Linux values become GRPLinux, Solaris stays Solaris and anything else is Other.
        /// AgentInstalled becomes true only when $.data.agent is exactly "1". vmName is left
        /// unchanged when the configuration has no name.
        /// </summary>
        public static string GetVirtualMachineTypeOS(string virtualmachineconfig, ref string vmName, ref bool AgentInstalled)
        {
            // Other is returned as is when the text cannot be parsed or has no ostype.
            string ret = OSType.Other;
            AgentInstalled = false;
            nsoftware.IPWorks.JSON j = JSONManager.ParseJSONFromString(virtualmachineconfig, false);
            if(j != null)
            {
                if(j.TryXPath("$.data.ostype"))
                {
                    string os = j.XText;
                    if(os == OSType.Win11 ||
                        os == OSType.Winxp ||
                        os == OSType.Win2k ||
                        os == OSType.Win10 ||
                        os == OSType.Win2k3 ||
                        os == OSType.Win2k8 ||
                        os == OSType.Win7 ||
                        os == OSType.Win8 ||
                        os == OSType.WinVista)
                    {
                        ret = OSType.GRPWindows;
                    }
                    else if(os == OSType.Linux26 || os == OSType.Linux24)
                    {
                        ret = OSType.GRPLinux;
                    }
                    else if(os == OSType.Solaris)
                    {
                        ret = OSType.Solaris;
                    }
                    else
                    {
                        ret = OSType.Other;
                    }
                }

                if(j.TryXPath("$.data.agent"))
                {
                    if(j.XText=="1")
                    {
                        AgentInstalled = true;
                    }
                }
                if (j.TryXPath("$.data.name"))
                {
                    vmName = j.XText;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false only when the status parses and $.data.status differs from "running". A
        /// null, unparseable or status-less input gives true.
        /// </summary>
        public static bool IsStarted(string VirtualMachineStatus)
        {
            bool bOk = true;
            if(VirtualMachineStatus != null)
            {
                nsoftware.IPWorks.JSON j = JSONManager.ParseJSONFromString(VirtualMachineStatus, false);
                if (j != null)
                {
                    if (j.TryXPath("$.data.status"))
                    {
                        if (j.XText == "running")
                        {
                            bOk = true;
                        }
                        else
                        {
                            bOk = false;
                        }
                    }
                }
            }
            return bOk;
        }

        /// <summary>
        /// Returns the new VM id, or 0 when the path is empty, no id is free, the file lacks
        /// $.data, the create task fails or an exception occurs. The saved configuration's
        /// top-level properties are copied into a new create body.
        /// </summary>
        public static int CreateVirtualMachine(string Node, string VmRestoreName,
            List<VirtualMachieDisk> disks,
            string RestoreVMConfiFilePath, ref string ExitStatus, APIClient apiClient, ApiTicket ticket)
        {
            ExitStatus = "";
            int RestorePveID = 0;
            try
            {
                if (RestoreVMConfiFilePath != "")
                {
                    // The id is reserved from the server before the file is read, so later
                    // failures return 0 even though an id was obtained.
                    RestorePveID = apiClient.GetVMNextID(ticket, Node);
                    if (RestorePveID > 0)
                    {
                        nsoftware.IPWorks.JSON json = JSONManager.ParseJSONFromFile(RestoreVMConfiFilePath);
                        nsoftware.IPWorks.JSON jsonToPost = JSONManager.InitializeJSON(false);
                        if (json != null)
                        {
                            if (json.TryXPath("$.data"))
                            {
                                int num = json.XChildren.Count;
                                jsonToPost.StartObject();
                                // node, name and vmid come from the arguments. The loop skips the
                                // same keys from the file so they are not written twice.
                                jsonToPost.PutProperty("node", Node, (int)nsoftware.IPWorks.TXJSONTypes.sjtString);
                                jsonToPost.PutProperty("name", VmRestoreName, (int)nsoftware.IPWorks.TXJSONTypes.sjtString);
                                jsonToPost.PutProperty("vmid", RestorePveID.ToString(), (int)nsoftware.IPWorks.TXJSONTypes.sjtNumber);
                                for (int i = 0; i < num; i++)
                                {
                                    // Identity and snapshot bookkeeping keys from the source VM
                                    // are never copied into the new VM.
                                    if (
                                        json.XChildren[i].Name != "name" &&
                                        json.XChildren[i].Name != "vmgenid" &&
                                        json.XChildren[i].Name != "vmid" &&
                                        json.XChildren[i].Name != "node" &&
                                        json.XChildren[i].Name != "meta" &&
                                        json.XChildren[i].Name != "digest" &&
                                        json.XChildren[i].Name != "parent"
                                        )
                                    {
                                        if (json.XChildren[i].Name == "boot")
                                        {
                                            // A value such as "order=scsi0;ide2;net0" keeps only
                                            // the entries that match a restored disk name. If only
                                            // scsi0 is among the disks, the result is
                                            // "order=scsi0". If none match, boot is left out. Boot
                                            // values that do not start with "order" are dropped.
                                            string[] boot = json.XChildren[i].XText.Split('=');
                                            if (boot[0] == "order")
                                            {
                                                string bootorder = "order=";
                                                bool bfirst = true;
                                                string[] deviceorderboot = boot[1].Split(';');
                                                for (int k = 0; k < deviceorderboot.Length; k++)
                                                {
                                                    VirtualMachieDisk disk = disks.Find(x => x.name == deviceorderboot[k]);
                                                    if (disk != null)
                                                    {
                                                        if (bfirst)
                                                        {
                                                            bootorder += disk.name;
                                                            bfirst = false;
                                                        }
                                                        else
                                                        {
                                                            bootorder += ";" + disk.name;
                                                        }
                                                    }
                                                }
                                                if (!bfirst)
                                                {
                                                    jsonToPost.PutProperty(json.XChildren[i].Name, bootorder, (int)nsoftware.IPWorks.TXJSONTypes.sjtString);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // scsihw is copied explicitly because the prefix
                                            // filter below would drop it along with the scsi disk
                                            // slots.
                                            if (json.XChildren[i].Name == "scsihw")
                                            {
                                                jsonToPost.PutProperty(json.XChildren[i].Name, json.XChildren[i].XText, (int)nsoftware.IPWorks.TXJSONTypes.sjtString);
                                            }
                                            // Disk and device slot keys are not sent in the create
                                            // body.
                                            if (
                                                !json.XChildren[i].Name.StartsWith("ide") &&
                                                !json.XChildren[i].Name.StartsWith("sata") &&
                                                !json.XChildren[i].Name.StartsWith("scsi") &&
                                                !json.XChildren[i].Name.StartsWith("virtio") &&
                                                !json.XChildren[i].Name.StartsWith("efidisk0") &&
                                                !json.XChildren[i].Name.StartsWith("tpmstate0")
                                                )
                                            {
                                                // Only string, number and boolean properties are
                                                // copied; object and array values are dropped.
                                                if (json.XChildren[i].ElementType == (nsoftware.IPWorks.TXElementTypes)nsoftware.IPWorks.TXJSONTypes.sjtString)
                                                {
                                                    jsonToPost.PutProperty(json.XChildren[i].Name, json.XChildren[i].XText, (int)TXJSONTypes.sjtString);
                                                }
                                                if (json.XChildren[i].ElementType == (nsoftware.IPWorks.TXElementTypes)nsoftware.IPWorks.TXJSONTypes.sjtNumber)
                                                {
                                                    jsonToPost.PutProperty(json.XChildren[i].Name, json.XChildren[i].XText, (int)TXJSONTypes.sjtNumber);
                                                }
                                                if (json.XChildren[i].ElementType == (nsoftware.IPWorks.TXElementTypes)nsoftware.IPWorks.TXJSONTypes.sjtBoolean)
                                                {
                                                    jsonToPost.PutProperty(json.XChildren[i].Name, json.XChildren[i].XText, (int)TXJSONTypes.sjtBoolean);
                                                }
                                            }
                                        }
                                    }
                                }
                                jsonToPost.EndObject();
                            }
                            else
                            {
                                // Without $.data, the id is cleared so that no create request is
                                // sent.
                                RestorePveID = 0;
                            }
                        }

                        if (RestorePveID > 0)
                        {
                            string createTask = apiClient.CreateVm(ticket, Node, jsonToPost);
                            if (createTask != null)
                            {
                                // On task failure the server's exit status is logged and 0 is
                                // returned.
                                if (!apiClient.WaitForTaskCompletion(Operation.CREATEVM, createTask, Node, ticket, ref ExitStatus))
                                {
                                    GlobalFuntions.WriteError(ErrorCodes.CREATEVM.ToString(), "Error : " + ExitStatus);
                                    RestorePveID = 0;
                                }
                            }
                            else
                            {
                                RestorePveID = 0;
                            }
                        }
                    }
                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.CREATEVM.ToString(), "Restore path void");
                    RestorePveID = 0;
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.CREATEVM.ToString(), "Create virtual machine failed EX: " + ex.Message);
                RestorePveID = 0;
            }
            return RestorePveID;
        }

        /// <summary>
        /// Returns the API result for the disk-creation request, or null when the built body is
        /// empty. vmid and size are both sent as strings.
        /// </summary>
        public static string CreateLvmDisk(string node,string storage, int vmid, VirtualMachieDisk Disk, APIClient aPIClient, ApiTicket apiTicket)
        {
            string exitstatus = null;
            nsoftware.IPWorks.JSON postdata = JSONManager.InitializeJSON(false);
            postdata.StartObject();
            postdata.PutProperty("filename", Disk.NewDiskName, (int)TXJSONTypes.sjtString);
            postdata.PutProperty("format", Disk.format, (int)TXJSONTypes.sjtString);
            postdata.PutProperty("vmid", vmid.ToString(), (int)TXJSONTypes.sjtString);
            postdata.PutProperty("size", Disk.NewDiskSize, (int)TXJSONTypes.sjtString);
            postdata.PutProperty("storage", storage, (int)TXJSONTypes.sjtString);
            postdata.EndObject();
            // Flush completes the built document so that OutputData can be read and sent.
            postdata.Flush();
            string data = postdata.OutputData;
            if (data != "")
            {
                exitstatus = aPIClient.CreateLvmDisk(node, storage, vmid, data, apiTicket);
            }

            return exitstatus;
        }

        /// <summary>
        /// Sets one configuration key, such as a disk slot label, to diskconfig through a VM edit
        /// and waits for the task. It returns false without calling the API when VMID is not
        /// positive or either string is null.
        /// </summary>
        public static bool AddDiskToVM(string Node, int VMID, string disklabel, string diskconfig, ref string ExitStatus, APIClient apiClient, ApiTicket ticket)
        {
            ExitStatus = "";
            bool bOk = false;
            if (VMID > 0 && disklabel!=null && diskconfig!=null)
            {
                nsoftware.IPWorks.JSON postdata = JSONManager.InitializeJSON(false);
                postdata.StartObject();
                postdata.PutProperty("node", Node, (int)TXJSONTypes.sjtString);
                postdata.PutProperty("vmid", VMID.ToString(), (int)TXJSONTypes.sjtNumber);
                postdata.PutProperty(disklabel, diskconfig, (int)TXJSONTypes.sjtString);
                postdata.EndObject();
                postdata.Flush();
                string ret = apiClient.EditVM(ticket, Node, VMID, postdata);
                if (ret != null)
                {
                    bOk = apiClient.WaitForTaskCompletion(Operation.ADDDISKTOVM, ret, Node, ticket, ref ExitStatus);
                }
            }
            return bOk;
        }

    }
}
