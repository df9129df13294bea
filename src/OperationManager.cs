/*
 * Receives one JSON command message at a time, reads its "op" field and runs the matching step
 * against a ProxMox server through APIClient and SSHClient, returning a JSON reply string built by
 * JSONManager. DoOperation is the only public instance entry: it parses the message, creates the
 * shared log on first use, refuses every operation except login until a login has succeeded,
 * checks for a user abort, then dispatches. Login stores the ticket, the API and SSH clients and
 * the impersonation and network credentials in fields that the listing, backup and restore steps
 * read later. VM detail listings stream one line per VM through PipeManager, while backup and
 * restore pass their collected parameters to BackupManager and RestoreManager. The static helpers
 * GetVolumeStorageDiskInfo and GetVMDisks parse the disk entries of a VM config and need no
 * instance, taking the client and ticket as arguments.
 */
using nsoftware.IPWorks;
using System;
using System.Collections.Generic;

namespace RalraVel
{

    /// <summary>
    /// Performs various VM backup operations based on the received JSON message.
    /// These operations include: login, get version, list nodes and VMs, backup/restore VMs, etc.
    /// </summary>
    public class OperationManager
    {
        /// <summary>
        /// Flag to check if logged in
        /// </summary>
        bool isLogged;

        /// <summary>
        /// Info for logged user
        /// </summary>
        ApiTicket ticket;

        /// <summary>
        /// ProxMox API client reference
        /// </summary>
        APIClient apiClient;

        /// <summary>
        /// SSH client reference
        /// </summary>
        SSHClient sshClient;

        /// <summary>
        /// Store impersonation user name for export file
        /// </summary>
        String ImperonationUsername;

        /// <summary>
        /// Store imperonsation user password for export file
        /// </summary>
        String ImperonationPassword;

        /// <summary>
        /// Store network user name username
        /// </summary>
        String NetWorkUsername;

        /// <summary>
        /// Store network user password
        /// </summary>
        String NetWorkPassword;

        /// <summary>
        /// The login step.
        /// Comms: Platform(login cred) -> ProxMox
        ///        ProxMox -> Platorm(login result)
        /// </summary>
        /// <param name="json">Json with login credential</param>
        /// <returns>Login result to send to the platform</returns>
        private String Login(JSON json)
        {
            // Each of the four branches below assigns returnStr, either a DoLogin data reply or a
            // DoLogin error reply built by JSONManager.
            String returnStr = null;

            // host, port, username and password are all required; any key missing from the message
            // leaves its value null and leads to the NOLOGINPAR reply at the end. All values are
            // kept as text, so the port is neither parsed nor range-checked here and reaches
            // APIClient exactly as sent.
            String host = null;
            String port = null;

            String username = null;
            String password = null;
            // The SSH values stay null unless the message has an AccountSSH object; a null
            // sshUsername later selects the SSHClient constructor that reuses the API username and
            // password.
            String sshUsername = null;
            String sshPassword = null;
            String sshPort = null;

            // TryXPath moves the JSON cursor to the matched element when it succeeds, and XText
            // then reads that element's text, so each read below depends on being paired with the
            // TryXPath call just before it; a failed TryXPath leaves the local at null.
            if (json.TryXPath("$.host"))
            {
                host = json.XText;
            }

            if (json.TryXPath("$.port"))
            {
                port = json.XText;
            }

            if (json.TryXPath("$.username"))
            {
                username = json.XText;
            }

            if (json.TryXPath("$.password"))
            {
                password = json.XText;
            }

            // HasXPath tests for the AccountSSH object first, so a message without it leaves all
            // three SSH values null. Inside it each key is optional on its own, so a username with
            // no password or port passes null for those to SSHClient.
            if (json.HasXPath("$.AccountSSH"))
            {
                if (json.TryXPath("$.AccountSSH.username"))
                {
                    sshUsername = json.XText;
                }

                if (json.TryXPath("$.AccountSSH.password"))
                {
                    sshPassword = json.XText;
                }

                if (json.TryXPath("$.AccountSSH.port"))
                {
                    sshPort = json.XText;
                }
            }

            // Unlike the locals above, these values go straight into fields. A login message
            // without an Impersonation object, or without one of its keys, leaves the value from
            // an earlier login in place, and BackupVm and RestoreVM hand whatever is stored to
            // their managers.
            if (json.HasXPath("$.Impersonation"))
            {
                if (json.TryXPath("$.Impersonation.username"))
                {
                    ImperonationUsername = json.XText;
                }

                if (json.TryXPath("$.Impersonation.password"))
                {
                    ImperonationPassword = json.XText;
                }
            }
            
            // Same rule as the Impersonation block: the network credentials persist across logins
            // unless the new message supplies them, and stay null if no login message ever did.
            if (json.HasXPath("$.Network"))
            {
                if (json.TryXPath("$.Network.username"))
                {
                    NetWorkUsername = json.XText;
                }

                if (json.TryXPath("$.Network.password"))
                {
                    NetWorkPassword = json.XText;
                }
            }

            // Cleared before the credential check, so a failed or incomplete login also locks out
            // every other operation in DoOperation until the next successful login, even when an
            // earlier login had succeeded.
            isLogged = false;

            if (host != null && port != null && username != null && password != null)
            {
                // The TRYLOGIN status is sent to the client before any network call, so the client
                // sees the attempt even when the login then fails.
                PipeManager.SendOperationStatus(Operation.DoLogin, null, null, null, InfoStatusCodes.TRYLOGIN);

                GlobalFuntions.WriteLog("Try to login with host " + host);

                // apiClient and ticket are replaced before the result is known; after a failed
                // login they hold the new host's client and an unfilled ticket, while sshClient
                // keeps whatever an earlier success set. DoOperation's isLogged test is what keeps
                // the other steps from running in that state.
                apiClient = new APIClient(host, port);
                ticket = new ApiTicket();

                String errorCode = null;
                String error = null;

                // Login fills ticket, errorCode and error through ref parameters. A true result
                // takes the success branch; a false result with error text takes the second
                // branch; a false result with no error text takes the third.
                if (apiClient.Login(username, password, ref ticket, ref errorCode, ref error))
                {
                    isLogged = true;

                    PipeManager.SendOperationStatus(Operation.DoLogin, null, null, null, InfoStatusCodes.LOGINOK);

                    GlobalFuntions.WriteLog("Successfully logged in to the host " + host);

                    // Without an AccountSSH username the SSH session reuses the API username and
                    // password and the three-argument constructor gets no port; with one, the SSH
                    // password and port come from AccountSSH, and either of them may still be
                    // null.
                    if (sshUsername == null)
                    {
                        sshClient = new SSHClient(host, username, password);
                    }
                    else
                    {
                        sshClient = new SSHClient(host, sshUsername, sshPassword, sshPort);
                    }

                    // The version is cached globally at login; DoOperation answers later
                    // GETVerHost requests from this cache and only calls GetVersion while it is
                    // null.
                    GlobalVars.HostVersion = apiClient.GetVersion(ticket);

                    String dataForPlatform = null;

                    // A null version does not fail the login: dataForPlatform stays null and the
                    // DoLogin success reply is sent without version data, while the HostVersion
                    // status info is not written.
                    if (GlobalVars.HostVersion != null)
                    {
                        GlobalFuntions.WriteStatusInfo("HostVersion", GlobalVars.HostVersion);

                        dataForPlatform = PrepareVersionData(GlobalVars.HostVersion);
                    }

                    returnStr = JSONManager.PrepareDataToSend(Operation.DoLogin, null, null, null, null, dataForPlatform);
                }
                else if (error != null)
                {
                    // The server's error text goes only to the log; the reply to the client
                    // carries errorCode in its place.
                    GlobalFuntions.WriteError(ErrorCodes.LOGINERR.ToString(), error);

                    returnStr = JSONManager.PrepareErrorToSend(Operation.DoLogin, ErrorCodes.LOGINERR, errorCode);
                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.LOGINERR.ToString(), "Failed to login");

                    returnStr = JSONManager.PrepareErrorToSend(Operation.DoLogin, ErrorCodes.LOGINERR, null);
                }
            }
            else
            {
                // Reached when any of host, port, username or password is missing, e.g. a message
                // with host, port and username but no password; no client is created, nothing is
                // contacted and isLogged stays false.
                GlobalFuntions.WriteError(ErrorCodes.NOLOGINPAR.ToString(), "Missing login credential(s)");

                returnStr = JSONManager.PrepareErrorToSend(Operation.DoLogin, ErrorCodes.NOLOGINPAR, null);
            }

            return returnStr;
        }

        /// <summary>
        /// The data part of a version reply: {"data":{"version":...}}
        /// </summary>
        /// <param name="version">Version of ProxMox server</param>
        /// <returns>The data to hand to PrepareDataToSend</returns>
        private static String PrepareVersionData(String version)
        {
            JSON jsonData = JSONManager.InitializeJSON(false);

            jsonData.StartObject();
            jsonData.PutName("data");
            jsonData.StartObject();
            // The version is written with the string type, so it is always quoted in the output,
            // even when its text looks like a number.
            jsonData.PutProperty("version", version, (int)TXJSONTypes.sjtString);
            jsonData.EndObject();
            jsonData.EndObject();

            // OutputData is read only after Flush, the same order every JSON builder in this class
            // follows before using its text.
            jsonData.Flush();
            return jsonData.OutputData;
        }

        /// <summary>
        /// Step to get version of ProxMox server
        /// </summary>
        /// <returns>Version of ProxMox server</returns>
        private String GetVersion()
        {
            String returnStr = null;

            // The status message goes out before the login check, so the client sees TRYGETVERSION
            // even when the reply that follows is NOTLOGINED.
            PipeManager.SendOperationStatus(Operation.GETVerHost, null, null, null, InfoStatusCodes.TRYGETVERSION);

            GlobalFuntions.WriteLog("Try to get host version");

            // ticket and apiClient are set by any Login call that had all four credentials,
            // success or not, so this check only catches the case where no such login attempt was
            // made.
            if (ticket != null && apiClient != null)
            {
                // Unlike Login, this path does not store the result in GlobalVars.HostVersion; the
                // fetched version is only sent back, wrapped by PrepareVersionData exactly as the
                // login reply is.
                String version = apiClient.GetVersion(ticket);

                if (version != null)
                {
                    returnStr = JSONManager.PrepareDataToSend(Operation.GETVerHost, null, null, null, null, PrepareVersionData(version));
                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Failed to fetch server version");

                    returnStr = JSONManager.PrepareErrorToSend(Operation.GETVerHost, ErrorCodes.OPFAILED, null);
                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                returnStr = JSONManager.PrepareErrorToSend(Operation.GETVerHost, ErrorCodes.NOTLOGINED, null);
            }

            return returnStr;
        }

        /// <summary>
        /// Get node list from server
        /// </summary>
        /// <returns>Node list</returns>
        private String GetNodeList()
        {
            String returnStr = null;

            GlobalFuntions.WriteLog("Try to get host node list ");

            PipeManager.SendOperationStatus(Operation.GETLSNode, null, null, null, InfoStatusCodes.TRYGETHOSTNODES);

            if (ticket != null && apiClient != null)
            {
                // The node list text from the server becomes the data part of the reply unchanged;
                // nothing here parses or filters it.
                String fullNodeList = apiClient.GetAllNodes(ticket);

                if (fullNodeList != null)
                {
                    // The abort check comes after the server call: if the user aborted meanwhile,
                    // the abort reply returned by ControlIfAbortedByUser replaces the list and the
                    // fetched data is dropped.
                    returnStr = GlobalFuntions.ControlIfAbortedByUser(Operation.GETLSNode);
                    if (returnStr == null)
                    {
                        returnStr = JSONManager.PrepareDataToSend(Operation.GETLSNode, null, null, null, null, fullNodeList);
                    }
                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Failed to fetch node list");

                    returnStr = JSONManager.PrepareErrorToSend(Operation.GETLSNode, ErrorCodes.OPFAILED, null);
                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                returnStr = JSONManager.PrepareErrorToSend(Operation.GETLSNode, ErrorCodes.NOTLOGINED, null);
            }

            return returnStr;
        }

        /// <summary>
        /// Step to get VMs from a node
        /// </summary>
        /// <param name="json">node name</param>
        /// <returns>VM list</returns>
        private String GetListVMDet(JSON json)
        {
            // Most results of this step leave the method as separate lines sent with
            // PipeManager.SendLineToClient, one per VM; the returned string is only the final END
            // marker, an abort reply, an error reply, or null.
            String returnStr = null;

            GlobalFuntions.WriteLog("Try to get VMs list for node");

            if (ticket != null && apiClient != null)
            {
                String nodename = null;
                String vmid = null;

                // node is required, vm is an optional filter. With no vm every VM on the node is
                // reported; with a vm only the entry whose vmid text matches exactly, e.g. "100"
                // matches "100" but not "0100", since the comparison is on strings.
                if (json.TryXPath("$.node"))
                {
                    nodename = json.XText;
                }

                if (json.TryXPath("$.vm"))
                {
                    vmid= json.XText;
                }

                if (nodename != null)
                {
                    // Sent only once the node is known, so a message without node gets no status
                    // message, only the OPFAILED reply.
                    PipeManager.SendOperationStatus(Operation.GETLSNode, nodename, null, null, InfoStatusCodes.TRYGETNODEVMS);

                    GlobalFuntions.WriteLog("Try to get VMs list for node " + nodename);
                    // GetVMList returns the raw response text for the node; null means the request
                    // failed and leads to the OPFAILED reply further down.
                    String vmListNode = apiClient.GetVMList(nodename, ticket);

                    if (vmListNode != null)
                    {
                        // The raw list is wrapped in a GETLSVMDET reply envelope and parsed back,
                        // so the VM array can be walked through the $.data path of that parsed
                        // envelope; the lookups below depend on the list sitting under $.data
                        // there.
                        JSON jsonVM = JSONManager.ParseJSONFromString(JSONManager.PrepareDataToSend(Operation.GETLSVMDET, nodename, null, null, null, vmListNode));

                        // If parsing fails or $.data is absent, the else branch logs that no VMs
                        // were found and returns null, with no END marker. If $.data exists but is
                        // not an array, the inner test is skipped and null is returned as well.
                        if (jsonVM != null && jsonVM.TryXPath("$.data"))
                        {
                            if(jsonVM.XElementType == JSONXElementTypes.xetArray)
                            {
                                // The count is taken once, while the cursor is on the data array,
                                // because the loop moves it to per-VM paths.
                                int vmCount = jsonVM.XChildren.Count;
                                for (int i=0; i< vmCount; i++)
                                {
                                    // Checked before each VM, so an abort takes effect between
                                    // VMs; the break leaves the abort reply in returnStr, which
                                    // also suppresses the END marker below. Lines already sent for
                                    // earlier VMs stay sent.
                                    returnStr = GlobalFuntions.ControlIfAbortedByUser(Operation.GETLSVMDET);
                                    if(returnStr != null)
                                    {
                                        break;
                                    }

                                    // The first TryXPath confirms entry i exists and the second
                                    // that it has a vmid; the second leaves the cursor on the vmid
                                    // element, so XText gives the id. Entries without a vmid are
                                    // skipped with no message.
                                    if (jsonVM.TryXPath("$.data["+i+"]") && jsonVM.TryXPath("$.data[" + i + "].vmid"))
                                    {
                                        String foundVmid = jsonVM.XText;

                                        // An empty vmid is skipped whatever the filter says, so
                                        // such an entry is never reported.
                                        if(foundVmid != "")
                                        {
                                            if (vmid == null || vmid == foundVmid)
                                            {
                                                GlobalFuntions.WriteLog("Virtual machine found " + foundVmid);
                                                // One config request per reported VM; when it
                                                // returns null this VM is skipped entirely, with
                                                // nothing sent for it and no error reply.
                                                String vmConfig = apiClient.GetVirtualMachineConfig(nodename, foundVmid, ticket);

                                                if (vmConfig != null)
                                                {
                                                    // The cursor was left on the vmid element by the
                                                    // test above; it is moved back to VM entry i so that
                                                    // XChildren lists that VM's own fields.
                                                    jsonVM.TryXPath("$.data[" + i + "]");
                                                    // json2 builds the per-VM document {"data":{VM
                                                    // fields..., "config":{...}, "disks":[...]}}; config
                                                    // and disks are only added when the config text
                                                    // parses.
                                                    JSON json2 = JSONManager.InitializeJSON(false);

                                                    json2.StartObject();
                                                    json2.PutName("data");
                                                    json2.StartObject();

                                                    // Every field of the VM entry is copied with the
                                                    // string type whatever its original JSON type, e.g.
                                                    // a numeric value 2048 is written as "2048".
                                                    for (int j = 0; j < jsonVM.XChildren.Count; j++)
                                                    {
                                                        json2.PutProperty(jsonVM.XChildren[j].Name, jsonVM.XChildren[j].XText, (int)TXJSONTypes.sjtString);
                                                    }

                                                    // The config is parsed separately; a null parse
                                                    // leaves config and disks out of the document, and
                                                    // the closing calls further down still balance
                                                    // because this branch opens and closes its own
                                                    // parts.
                                                    JSON conf = JSONManager.ParseJSONFromString(vmConfig);

                                                    if (conf != null)
                                                    {
                                                        json2.PutName("config");
                                                        json2.StartObject();
                                                        String tmpStr;

                                                        // When the config has $.data, node is written first
                                                        // inside config, followed by every key of that
                                                        // $.data, each as a string. Without $.data, config
                                                        // is an empty object and the disk lookups below all
                                                        // fail, leaving an empty disks array.
                                                        if (conf.TryXPath("$.data"))
                                                        {
                                                            json2.PutProperty("node", nodename, (int)TXJSONTypes.sjtString);
                                                            for (int j = 0; j < conf.XChildren.Count; j++)
                                                            {
                                                                json2.PutProperty(conf.XChildren[j].Name, conf.XChildren[j].XText, (int)TXJSONTypes.sjtString);
                                                            }
                                                        }
                                                        json2.EndObject();

                                                        GlobalVars.log.WriteLog("Try to get virtual machine disks ");

                                                        // The disks array collects one object per disk slot
                                                        // in a fixed order: tpmstate0, efidisk0, virtio0 to
                                                        // virtio2, ide0 to ide2, sata0 to sata29, scsi0 to
                                                        // scsi29; other slot keys in the config are not
                                                        // listed.
                                                        json2.PutName("disks");
                                                        json2.StartArray();

                                                        //TMPSTATE
                                                        tmpStr = "";
                                                        // Example of the parsing below: a value
                                                        // "local-lvm:vm-100-disk-1,size=4M" is cut at the
                                                        // first comma, then at each colon, giving storage
                                                        // "local-lvm" and volume "vm-100-disk-1"; a first
                                                        // part without a colon gives one element and the
                                                        // slot is skipped by the length check.
                                                        if (conf.TryXPath("$.data.tpmstate0"))
                                                        {
                                                            tmpStr = conf.XText;
                                                            if (tmpStr != "")
                                                            {
                                                                // This parsing is done inline here, not through
                                                                // GetVolumeStorageDiskInfo; the slots that can hold a
                                                                // CD-ROM skip a "media=cdrom" entry as it does, so a
                                                                // mounted ISO is not listed as a disk.
                                                                string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                // Split(":") cuts at every colon, so with more than
                                                                // one colon only the first two pieces are used as
                                                                // storage and volume and the rest is ignored.
                                                                if (valueConf.Length > 1)
                                                                {
                                                                    string storage = valueConf[0];
                                                                    string volume = valueConf[1];

                                                                    // Each listed disk costs one more server request;
                                                                    // when it returns null, or its text does not parse
                                                                    // or has no $.data, the disk is left out of the
                                                                    // array without any error.
                                                                    string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                    if (diskConf != null)
                                                                    {
                                                                        JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                        if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                        {
                                                                            // Each disk object carries its slot type label, the
                                                                            // raw config string as info, then every field of the
                                                                            // disk-info $.data, all written as strings.
                                                                            json2.StartObject();
                                                                            // The same label text is used as DType for this slot
                                                                            // in GetVMDisks.
                                                                            json2.PutProperty("disktype", "TMPSTATE", (int)TXJSONTypes.sjtString);
                                                                            json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);

                                                                            for (int j = 0; j < diskJson.XChildren.Count; j++)
                                                                            {
                                                                                json2.PutProperty(diskJson.XChildren[j].Name, diskJson.XChildren[j].XText, (int)TXJSONTypes.sjtString);
                                                                            }

                                                                            json2.EndObject();
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //EFIDISK
                                                        if (conf.TryXPath("$.data.efidisk0"))
                                                        {
                                                            // The EFI disk follows the same steps as the TPM
                                                            // state, with no CD-ROM test: storage and volume
                                                            // from the first comma part, then the server's disk
                                                            // info appended under the EFIDISK label.
                                                            tmpStr = conf.XText;
                                                            if (tmpStr != "")
                                                            {
                                                                string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                if (valueConf.Length > 1)
                                                                {
                                                                    string storage = valueConf[0];
                                                                    string volume = valueConf[1];

                                                                    string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                    if (diskConf != null)
                                                                    {
                                                                        JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                        if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                        {
                                                                            json2.StartObject();
                                                                            json2.PutProperty("disktype", "EFIDISK", (int)TXJSONTypes.sjtString);
                                                                            json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);

                                                                            for (int j = 0; j < diskJson.XChildren.Count; j++)
                                                                            {
                                                                                json2.PutProperty(diskJson.XChildren[j].Name, diskJson.XChildren[j].XText, (int)TXJSONTypes.sjtString);
                                                                            }

                                                                            json2.EndObject();
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //VIRTIO
                                                        for (int j = 0; j < 3; j++)
                                                        {
                                                            // Only virtio0 to virtio2 are looked up; a disk on
                                                            // virtio3 or higher gets no entry. VirtIO slots are
                                                            // not tested for a CD-ROM entry.
                                                            if (conf.TryXPath("$.data.virtio" + j))
                                                            {
                                                                tmpStr = conf.XText;
                                                                if (tmpStr != "")
                                                                {
                                                                    string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                    if (valueConf.Length > 1)
                                                                    {
                                                                        string storage = valueConf[0];
                                                                        string volume = valueConf[1];

                                                                        string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                        if (diskConf != null)
                                                                        {
                                                                            JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                            if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                            {
                                                                                json2.StartObject();
                                                                                json2.PutProperty("disktype", "VIRTIO", (int)TXJSONTypes.sjtString);
                                                                                json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);

                                                                                // The inner loop counts with k because j is the slot
                                                                                // index of the enclosing loop.
                                                                                for (int k = 0; k < diskJson.XChildren.Count; k++)
                                                                                {
                                                                                    json2.PutProperty(diskJson.XChildren[k].Name, diskJson.XChildren[k].XText, (int)TXJSONTypes.sjtString);
                                                                                }

                                                                                json2.EndObject();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //IDE
                                                        for (int j = 0; j < 3; j++)
                                                        {
                                                            // Only ide0 to ide2 are looked up, each the same way
                                                            // as the VirtIO slots apart from the CD-ROM test.
                                                            if (conf.TryXPath("$.data.ide" + j))
                                                            {
                                                                tmpStr = conf.XText;
                                                                // The test matches a whole comma-separated entry, so
                                                                // e.g. "local:iso/a.iso,media=cdrom" is skipped,
                                                                // while an entry with spaces around "media=cdrom"
                                                                // would not match it.
                                                                if (tmpStr != "" && !tmpStr.Split(',').Contains("media=cdrom"))
                                                                {
                                                                    string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                    if (valueConf.Length > 1)
                                                                    {
                                                                        string storage = valueConf[0];
                                                                        string volume = valueConf[1];

                                                                        string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                        if (diskConf != null)
                                                                        {
                                                                            JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                            if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                            {
                                                                                json2.StartObject();
                                                                                json2.PutProperty("disktype", "IDE", (int)TXJSONTypes.sjtString);
                                                                                json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);

                                                                                for (int k = 0; k < diskJson.XChildren.Count; k++)
                                                                                {
                                                                                    json2.PutProperty(diskJson.XChildren[k].Name, diskJson.XChildren[k].XText, (int)TXJSONTypes.sjtString);
                                                                                }

                                                                                json2.EndObject();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //SATA
                                                        for (int j = 0; j < 30; j++)
                                                        {
                                                            // sata0 to sata29 are probed; each probe is a lookup
                                                            // in the parsed config, and only present, non-empty,
                                                            // non-CD-ROM entries with a colon in their first
                                                            // part cost a server request.
                                                            if (conf.TryXPath("$.data.sata" + j))
                                                            {
                                                                tmpStr = conf.XText;
                                                                if (tmpStr != "" && !tmpStr.Split(',').Contains("media=cdrom"))
                                                                {
                                                                    string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                    if (valueConf.Length > 1)
                                                                    {
                                                                        string storage = valueConf[0];
                                                                        string volume = valueConf[1];

                                                                        string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                        if (diskConf != null)
                                                                        {
                                                                            JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                            if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                            {
                                                                                json2.StartObject();
                                                                                json2.PutProperty("disktype", "SATA", (int)TXJSONTypes.sjtString);
                                                                                json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);
                                                                                for (int k = 0; k < diskJson.XChildren.Count; k++)
                                                                                {
                                                                                    json2.PutProperty(diskJson.XChildren[k].Name, diskJson.XChildren[k].XText, (int)TXJSONTypes.sjtString);
                                                                                }

                                                                                json2.EndObject();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //SCSI
                                                        for (int j = 0; j < 30; j++)
                                                        {
                                                            // scsi0 to scsi29 are probed with the same rules as
                                                            // the SATA slots.
                                                            if (conf.TryXPath("$.data.scsi" + j))
                                                            {
                                                                tmpStr = conf.XText;
                                                                if (tmpStr != "" && !tmpStr.Split(',').Contains("media=cdrom"))
                                                                {
                                                                    string[] valueConf = tmpStr.Split(',')[0].Split(":");

                                                                    if (valueConf.Length > 1)
                                                                    {
                                                                        string storage = valueConf[0];
                                                                        string volume = valueConf[1];

                                                                        string diskConf = apiClient.GetDiskInfo(nodename, storage, volume, ticket);

                                                                        if (diskConf != null)
                                                                        {
                                                                            JSON diskJson = JSONManager.ParseJSONFromString(diskConf);

                                                                            if (diskJson != null && diskJson.TryXPath("$.data"))
                                                                            {
                                                                                json2.StartObject();
                                                                                json2.PutProperty("disktype", "SCSI", (int)TXJSONTypes.sjtString);
                                                                                json2.PutProperty("info", tmpStr, (int)TXJSONTypes.sjtString);

                                                                                for (int k = 0; k < diskJson.XChildren.Count; k++)
                                                                                {
                                                                                    json2.PutProperty(diskJson.XChildren[k].Name, diskJson.XChildren[k].XText, (int)TXJSONTypes.sjtString);
                                                                                }

                                                                                json2.EndObject();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // EndArray sits inside the conf branch because
                                                        // StartArray does, so the config object and the
                                                        // disks array are present together or not at all.
                                                        json2.EndArray();
                                                    }


                                                    // These close the data object and the outer object
                                                    // opened before the VM fields, in both the parsed
                                                    // and the unparsed config case.
                                                    json2.EndObject();
                                                    json2.EndObject();

                                                    json2.Flush();

                                                    string tmpStrVMData = null;

                                                    // An empty OutputData leaves tmpStrVMData null, and
                                                    // nothing is sent for this VM.
                                                    if (json2.OutputData != "")
                                                    {
                                                        tmpStrVMData = json2.OutputData;
                                                    }

                                                    if (tmpStrVMData != null)
                                                    {
                                                        // Each VM goes to the client as its own GETLSVMDET
                                                        // line tagged with node and vmid while the loop goes
                                                        // on; these lines are not part of the returned
                                                        // string.
                                                        PipeManager.SendLineToClient(JSONManager.PrepareDataToSend(Operation.GETLSVMDET, nodename, foundVmid, null, null, tmpStrVMData));
                                                    }
                                                }

                                            }
                                            
                                        }
                                    }
                                } 

                                // The END marker {"data":{"END":"1"}} is returned only for a full,
                                // non-aborted listing; a filtered request returns null after its
                                // line was sent, an aborted one the abort reply. An empty data
                                // array skips the loop and still returns END, so the client learns
                                // the node has no VMs.
                                if (returnStr == null && vmid == null)
                                {
                                    JSON jsonOut = JSONManager.InitializeJSON();

                                    jsonOut.StartObject();
                                    jsonOut.PutName("data");
                                    jsonOut.StartObject();
                                    jsonOut.PutProperty("END", "1", (int)TXJSONTypes.sjtString);
                                    jsonOut.EndObject();
                                    jsonOut.EndObject();

                                    jsonOut.Flush();

                                    returnStr = JSONManager.PrepareDataToSend(Operation.GETLSVMDET, nodename, null, null, null, jsonOut.OutputData);
                                }

                            }
                        }
                        else
                        {
                            // Reached when the wrapped list does not parse or lacks $.data; the
                            // method returns null here rather than an error reply.
                            GlobalFuntions.WriteLog("No virtual machines found for node " + nodename);
                            returnStr = null;
                        }

                        

                    }
                    else
                    {
                        GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Failed to fetch VM list for node " + nodename);

                        returnStr = JSONManager.PrepareErrorToSend(Operation.GETLSVMDET, ErrorCodes.OPFAILED, null);
                    }
                }
                else
                {
                    // A missing node gives OPFAILED, the same code as a failed server request;
                    // only the log text tells them apart.
                    returnStr = JSONManager.PrepareErrorToSend(Operation.GETLSVMDET, ErrorCodes.OPFAILED, null);

                    GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Missing parameters");

                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                returnStr = JSONManager.PrepareErrorToSend(Operation.GETLSVMDET, ErrorCodes.NOTLOGINED, null);
            }

            return returnStr;
        }

        

        /// <summary>
        /// Step to back up a VM
        /// </summary>
        /// <param name="json">Persitent VM data</param>
        /// <returns>Result of the backup</returns>
        private String BackupVm(JSON json)
        {
            GlobalFuntions.WriteLog("Preliminary operations for backup vm");

            String returnStr = null;

            // sshClient is set only by a successful Login, so it is checked here along with the
            // API session before any parameter is read.
            if (ticket != null && apiClient != null && sshClient != null)
            {
                String path = null;
                String vmid = null;
                String nodename = null;
                String type = "";
                // -1 marks max_copies as absent; the check below requires 0 or more, so "0" is
                // accepted while a negative value is rejected like a missing one.
                int maxCopies = -1;
                Boolean makesnapshot = false;
                String[] disksInfo = null;
            

                if (json.TryXPath("$.path"))
                {
                    path = json.XText;
                }

                if (json.TryXPath("$.vmid"))
                {
                    vmid = json.XText;
                }

                if (json.TryXPath("$.node"))
                {
                    nodename = json.XText;
                }

                if (json.TryXPath("$.type"))
                {
                    type = json.XText;
                }

                if (json.TryXPath("$.max_copies"))
                {
                    // int.Parse throws on text that is not an integer, e.g. "3.5" or an empty
                    // value, and nothing in this method catches it.
                    maxCopies = int.Parse(json.XText);
                }

                if (json.TryXPath("$.makesnapshot"))
                {
                    // Only the text "1" turns snapshotting on; "true" or "yes" leave it off.
                    makesnapshot = json.XText == "1";
                }

                if (json.TryXPath("$.disks"))
                {
                    // disksInfo gets one slot per disks item, and items without an info key leave
                    // a null slot, e.g. three items where the second lacks info give [info0, null,
                    // info2]. Without a disks key, disksInfo stays null.
                    int jsonLen = json.XChildren.Count;

                    disksInfo = new String[jsonLen];

                    for (int i = 0; i < jsonLen; i++)
                    {
                        if (json.TryXPath("$.disks[" + i + "].info"))
                        {
                            disksInfo[i] = json.XText;
                        }
                    }

                    
                }

                // The abort check comes before parameter validation and before any status is sent,
                // so an aborted run ends here with the abort reply and without contacting the
                // server.
                returnStr = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                if (returnStr == null)
                {
                    // path, vmid, node, a non-empty type and a max_copies of 0 or more are all
                    // required; disks and makesnapshot are optional.
                    if (path != null && vmid != null && nodename != null && type != "" && maxCopies > -1)
                    {
                        PipeManager.SendOperationStatus(Operation.BKVM, nodename, vmid, null, InfoStatusCodes.TRYBACKUPVM);

                        GlobalFuntions.WriteLog("Try to backup "+nodename+"/"+vmid+" [" +type+"/"+maxCopies+ "]");

                        // BackupManager receives the session objects and the impersonation and
                        // network credentials stored by Login, which stay null if no login message
                        // ever carried them; the text returned by DoBackup becomes the reply.
                        BackupManager backupManager = new BackupManager(type, maxCopies, apiClient, ticket, sshClient, nodename, vmid, disksInfo, path, makesnapshot, ImperonationUsername, ImperonationPassword, NetWorkUsername, NetWorkPassword);

                        returnStr = backupManager.DoBackup();
                    }
                    else
                    {
                        GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Missing backup parameters");

                        returnStr = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.OPFAILED, null);
                    }
                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                returnStr = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.NOTLOGINED, null);
            }

            return returnStr;
        }

        /// <summary>
        /// Step to get all storage of a node
        /// </summary>
        /// <param name="json">Node</param>
        /// <returns>Node storage</returns>
        private String GetNodeStorage(JSON json)
        {
            GlobalFuntions.WriteLog("Get node storage ");

            String returnStr = null;

            // Apart from the check DoOperation makes before dispatching, this step sends no status
            // and makes no abort check; it is a single request whose text is passed through.
            if (ticket != null && apiClient != null)
            {
                String nodename = null;

                if (json.TryXPath("$.node"))
                {
                    nodename = json.XText;
                }

                if (nodename != null)
                {
                    String tmpnodestorage = apiClient.GetNodeStorage(ticket, nodename);

                    if(tmpnodestorage != null)
                    {
                        // The storage list text from the server is returned unchanged as the data
                        // part, tagged with the node name.
                        returnStr = JSONManager.PrepareDataToSend(Operation.GetLSNOST, nodename, null, null, null, tmpnodestorage);
                    }
                    else
                    {
                        GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Failed to fetch storage list for node " + nodename);
                        returnStr = JSONManager.PrepareErrorToSend(Operation.GetLSNOST, ErrorCodes.OPFAILED, null);
                    }

                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Missing parameters");
                    returnStr = JSONManager.PrepareErrorToSend(Operation.GetLSNOST, ErrorCodes.OPFAILED, null);
                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                returnStr = JSONManager.PrepareErrorToSend(Operation.GetLSNOST, ErrorCodes.NOTLOGINED, null);
            }

            return returnStr;
        }

        /// <summary>
        /// Step to restore a virtual machine. This step also itervene to the creation of the 
        /// virtual machine and restore gradually
        /// </summary>
        /// <param name="json">data for restore Virtual machine</param>
        /// <returns>Success or nor</returns>
        private String RestoreVM(JSON json)
        {
            String result = null;

            // Restore needs the SSH client from a successful login, like backup.
            if (ticket != null && apiClient != null && sshClient != null)
            {
                String path = null;
                String vmname = null;
                String nodename = null;
                String backuptype = null;
                List<VirtualMachieDisk> virtualDisks = new List<VirtualMachieDisk>();

                GlobalFuntions.WriteLog("Preliminary operations for restore vm");

                if (json.TryXPath("$.node"))
                {
                    nodename = json.XText;
                }

                if (json.TryXPath("$.vmname"))
                {
                    vmname = json.XText;
                }

                // The key read here is backuppath, while BackupVm reads path.
                if (json.TryXPath("$.backuppath"))
                {
                    path = json.XText;
                }

                if (json.TryXPath("$.backuptype"))
                {
                    backuptype = json.XText;
                }

                // disks is read only when it is an array; any other type, or no key at all, leaves
                // virtualDisks empty and the restore still runs with no disks.
                if (json.TryXPath("$.disks"))
                {
                    if(json.XElementType == JSONXElementTypes.xetArray)
                    {
                        int jsonLen = json.XChildren.Count;

                        for (int i = 0; i < jsonLen; i++)
                        {
                            VirtualMachieDisk disco = new VirtualMachieDisk();

                            // FromBackupToRestore receives the message and the item index i and
                            // fills the disk from that item.
                            disco.FromBackupToRestore(json, i);

                            // Disks whose name comes back empty are dropped, so virtualDisks can
                            // be shorter than the disks array in the message.
                            if(disco.name != "")
                            {
                                virtualDisks.Add(disco);
                            }
                            
                        }
                    }
                    
                }

                // vmname is not required: without it the restore still runs, with vmname null
                // passed on and written into the log line as an empty string.
                if (path != null && nodename != null && backuptype != null)
                {
                    GlobalFuntions.WriteLog("Start virtual machine restore "+vmname+" to "+nodename+" node");
                    // RestoreManager gets the same stored impersonation and network credentials as
                    // BackupManager; the text returned by DoRestore becomes the reply.
                    RestoreManager restoreManager = new RestoreManager(apiClient, ticket, sshClient, nodename, vmname, virtualDisks, backuptype, path, ImperonationUsername, ImperonationPassword, NetWorkUsername, NetWorkPassword);
                    result = restoreManager.DoRestore();
                }
                else
                {
                    GlobalFuntions.WriteError(ErrorCodes.OPFAILED.ToString(), "Missing restore parameters");
                    result = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.OPFAILED, null);
                }
            }
            else
            {
                GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to server");

                result = JSONManager.PrepareErrorToSend(Operation.REVM, ErrorCodes.NOTLOGINED, null);
            }

            return result;
        }


        /// <summary>
        /// Get log path
        /// </summary>
        /// <param name="json">Persistent JSON</param>
        /// <returns>log path</returns>
        private String GetLogPath(JSON json)
        {
            String result = null;

            // Null when filelog is absent; DoOperation then falls back to the application's base
            // directory.
            if (json.TryXPath("$.filelog"))
            {
                result = json.XText;
            }

            return result;
        }

        /// <summary>
        /// Extract operation from JSON
        /// </summary>
        /// <param name="json">Persistent JSON</param>
        /// <returns>Operation. Null if nothing</returns>
        private String GetOperation(JSON json)
        {
            String op = null;

            // Null when op is absent, which DoOperation answers with a NOOP error reply.
            if (json.TryXPath("$.op"))
            {
                op = json.XText;
            }

            return op;
        }

        /// <summary>
        /// Should debug be shown
        /// </summary>
        /// <param name="json">Persistent JSON</param>
        /// <returns>True if debug shuld be shown, false otherwise</returns>
        private bool GetDebug(JSON json)
        {
            bool debug = false;

            if (json.TryXPath("$.debug"))
            {
                // Only the text "1" enables debug; any other value, or no debug key, gives false.
                debug = json.XText == "1";
            }

            return debug;
        }

        /// <summary>
        /// Read volume string and extract storage, disk and type of disk
        /// </summary>
        /// <param name="conf">disk volume string</param>
        /// <param name="storage">found disk location/storage</param>
        /// <param name="volume">found disk volume</param>
        /// <param name="isDisk">True if it is a disk, false if it is a cdrom</param>
        public static void GetVolumeStorageDiskInfo(String conf, ref String storage, ref String volume, ref bool isDisk)
        {
            // All three outputs are reset first, so values from a previous call through the same
            // ref variables never carry over; GetVMDisks reuses one set of variables for every
            // slot.
            isDisk = false;
            storage = null;
            volume = null;

            // Example: "local-lvm:vm-100-disk-0,size=32G" splits into "local-lvm:vm-100-disk-0"
            // and "size=32G"; the first part gives storage "local-lvm" and volume "vm-100-disk-0",
            // and isDisk ends true.
            string[] valueConf = conf.Split(',');
            string[] volumeStorage = valueConf[0].Split(":");

            // A first part with no colon, e.g. "none" in "none,media=cdrom", leaves storage and
            // volume null; with more than one colon only the first two pieces are used.
            if (volumeStorage.Length > 1)
            {
                storage = volumeStorage[0];
                volume = volumeStorage[1];
            }

            // An empty storage name, as in ":vol", also counts as no disk.
            isDisk = storage != "" && storage != null;

            // Options start at index 1 because the first part is the volume itself. Example:
            // "local:iso/a.iso,media=cdrom" sets storage "local" and volume "iso/a.iso" but then
            // clears isDisk, so callers must test isDisk rather than rely on storage and volume
            // alone.
            for (int i = 1; i < valueConf.Length; i++)
            {
                // An option is split on "=" and both name and value must match exactly;
                // "media=disk", or an option without "=", leaves isDisk unchanged.
                string[] moreInfo = valueConf[i].Split("=");
                if (moreInfo.Length > 1 && moreInfo[0] == "media" && moreInfo[1] == "cdrom")
                {   //if is a cdrom, no disk at all.
                    isDisk = false;
                }
            }
        }


        /// <summary>
        /// Get virtual machine disks
        /// </summary>
        /// <param name="node">node of virtual machine</param>
        /// <param name="vmid">vmid of virtual machine</param>
        /// <param name="apiClient">ProxMox API Client</param>
        /// <param name="ticket">Login info</param>
        /// <returns>Virtual machine disks</returns>
        public static List<VirtualMachieDisk> GetVMDisks(String node, String vmid, APIClient apiClient, ApiTicket ticket)
        {
            // An empty list, never null, is returned when any argument is missing, the config
            // request fails or the config does not parse.
            List<VirtualMachieDisk> result = new List<VirtualMachieDisk>();
            if(apiClient != null && node != null && vmid != null)
            {
                // One config request here, then one disk-info request for each slot that holds a
                // real disk.
                String vmConfig = apiClient.GetVirtualMachineConfig(node, vmid, ticket);
                String tmpStr = "";
                // storage, volume and isDisk are shared by every slot below;
                // GetVolumeStorageDiskInfo resets them on each call.
                String storage = null;
                String volume = null;
                bool isDisk = false;
               
                if (vmConfig != null)
                {
                    JSON conf = JSONManager.ParseJSONFromString(vmConfig);

                    if (conf != null)
                    {

                        //TMPSTATE
                        if (conf.TryXPath("$.data.tpmstate0"))
                        {
                            tmpStr = conf.XText;
                            if (tmpStr != "")
                            {
                                // Unlike GetListVMDet, every slot here, tpmstate0, efidisk0 and
                                // VirtIO included, goes through GetVolumeStorageDiskInfo, so a
                                // CD-ROM entry in any slot is left out of the list.
                                GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                if (isDisk && storage != null && volume != null)
                                {
                                    string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                    if (diskConf != null)
                                    {
                                        VirtualMachieDisk disco = new VirtualMachieDisk();

                                        // FromJson fills the disk from the server's disk-info
                                        // text; DType, name and config are assigned after it, so
                                        // these values replace anything FromJson set in them.
                                        disco.FromJson(diskConf);
                                        // name is the config key of the slot and config its raw
                                        // value string, e.g. name "tpmstate0" with config
                                        // "local-lvm:vm-100-disk-1,size=4M".
                                        disco.DType = "TMPSTATE";
                                        disco.name = "tpmstate0";
                                        disco.config = tmpStr;

                                        result.Add(disco);

                                    }
                                }
                            }
                        }

                        //EFIDISK
                        if (conf.TryXPath("$.data.efidisk0"))
                        {
                            tmpStr = conf.XText;
                            if (tmpStr != "")
                            {
                                GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                if (isDisk && storage != null && volume != null)
                                {
                                    string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                    if (diskConf != null)
                                    {
                                        VirtualMachieDisk disco = new VirtualMachieDisk();

                                        disco.FromJson(diskConf);
                                        disco.DType = "EFIDISK";
                                        disco.name = "efidisk0";
                                        disco.config = tmpStr;

                                        result.Add(disco);
                                    }
                                }
                            }
                        }

                        //VIRTIO
                        for (int j = 0; j < 3; j++)
                        {
                            // Only virtio0 to virtio2 are read, the same range as in GetListVMDet.
                            if (conf.TryXPath("$.data.virtio" + j))
                            {
                                tmpStr = conf.XText;
                                if (tmpStr != "")
                                {
                                    GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                    if (isDisk && storage != null && volume != null)
                                    {
                                        string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                        if (diskConf != null)
                                        {
                                            VirtualMachieDisk disco = new VirtualMachieDisk();

                                            disco.FromJson(diskConf);
                                            disco.DType = "VIRTIO";
                                            // The slot name is built from the prefix and index,
                                            // e.g. j = 2 gives "virtio2".
                                            disco.name = "virtio" + j;
                                            disco.config = tmpStr;

                                            result.Add(disco);
                                        }
                                    }
                                }
                            }
                        }

                        //IDE
                        for (int j = 0; j < 3; j++)
                        {
                            if (conf.TryXPath("$.data.ide" + j))
                            {
                                tmpStr = conf.XText;
                                if (tmpStr != "")
                                {
                                    GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                    if (isDisk && storage != null && volume != null)
                                    {
                                        string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                        if (diskConf != null)
                                        {
                                            VirtualMachieDisk disco = new VirtualMachieDisk();

                                            disco.FromJson(diskConf);
                                            disco.DType = "IDE";
                                            disco.name = "ide" + j;
                                            disco.config = tmpStr;

                                            result.Add(disco);
                                        }
                                    }
                                }
                            }
                        }

                        //SATA
                        for (int j = 0; j < 30; j++)
                        {
                            // sata0 to sata29 are probed; absent or empty keys are skipped without
                            // a server request.
                            if (conf.TryXPath("$.data.sata" + j))
                            {
                                tmpStr = conf.XText;
                                if (tmpStr != "")
                                {
                                    GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                    if (isDisk && storage != null && volume != null)
                                    {
                                        string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                        if (diskConf != null)
                                        {
                                            VirtualMachieDisk disco = new VirtualMachieDisk();

                                            disco.FromJson(diskConf);

                                            disco.DType = "SATA";
                                            disco.name = "sata" + j;
                                            disco.config = tmpStr;
                                            
                                            result.Add(disco);
                                        }
                                    }
                                }
                            }
                        }

                        //SCSI
                        for (int j = 0; j < 30; j++)
                        {
                            // scsi0 to scsi29 are probed with the same rules as the SATA slots.
                            if (conf.TryXPath("$.data.scsi" + j))
                            {
                                tmpStr = conf.XText;
                                if (tmpStr != "")
                                {
                                    GetVolumeStorageDiskInfo(tmpStr, ref storage, ref volume, ref isDisk);

                                    if (isDisk && storage != null && volume != null)
                                    {
                                        string diskConf = apiClient.GetDiskInfo(node, storage, volume, ticket);

                                        if (diskConf != null)
                                        {
                                            VirtualMachieDisk disco = new VirtualMachieDisk();

                                            disco.FromJson(diskConf);

                                            disco.DType = "SCSI";
                                            disco.name = "scsi" + j;
                                            disco.config = tmpStr;
                                            // Of the six disk kinds, only SCSI entries have volume
                                            // assigned in this method, after FromJson, so for them
                                            // it holds the volume part parsed from the config
                                            // string.
                                            disco.volume = volume;

                                            result.Add(disco);
                                        }
                                    }
                                }
                            }
                        }

                       
                    }
                }
            }

            // Disks appear in probe order: tpmstate0, efidisk0, VirtIO, IDE, SATA, then SCSI, each
            // group by ascending index.
            return result;
        }

        /// <summary>
        /// Perform the required operation from the received message
        /// </summary>
        /// <param name="message">Message received from platform with command</param>
        /// <returns>result of the operation with data if required</returns>
        public String DoOperation(String message)
        {
            String retStr = null;

            // A message that does not parse gives a null result: no reply, no log setup and no
            // change to the debug flag.
            JSON json = JSONManager.ParseJSONFromString(message);

            if (json != null)
            {
                String op = GetOperation(json);
                // The debug flag is set from every parsed message, so a message without debug
                // turns it off again.
                GlobalVars.Debug = GetDebug(json);

                // log is mandatory: create it on first use.
                if (GlobalVars.log == null)
                {
                    // The log path is read only from the message that creates the log; filelog in
                    // later messages is ignored for the rest of the run.
                    String filelog = GetLogPath(json);

                    if (filelog == null)
                    {
                        // Without filelog the log is created with the application's base directory
                        // as its path.
                        filelog = AppDomain.CurrentDomain.BaseDirectory;
                    }

                    if (GlobalVars.Debug)
                    {
                        Console.WriteLine("filelogpath: " + filelog);
                    }

                    GlobalVars.log = new Log(filelog);
                }

                // SetRunnng is called for every parsed message, including those answered below
                // with NOOP or NOTLOGINED.
                GlobalVars.log.SetRunnng();

                if (op == null)
                {
                    GlobalFuntions.WriteError(ErrorCodes.NOOP.ToString(), "No operation set");
                    // With no op the error reply carries an empty operation name.
                    retStr = JSONManager.PrepareErrorToSend("", ErrorCodes.NOOP, null);
                }
                else
                {
                    // Status, status info and the log operation are set before the login check, so
                    // they record the op even when it is then refused.
                    GlobalFuntions.SetStatus(op, "");
                    GlobalFuntions.WriteStatusInfo("Operation", op);
                    GlobalFuntions.SetLogOperation(op);

                    // Every op other than DoLogin, DoClose and Abort included, is refused until
                    // isLogged is true; a failed login sets it back to false.
                    if (op != Operation.DoLogin && !isLogged)
                    {
                        GlobalFuntions.WriteError(ErrorCodes.NOTLOGINED.ToString(), "Not logined to host");

                        retStr = JSONManager.PrepareErrorToSend(op, ErrorCodes.NOTLOGINED, null);
                    }
                    else
                    {
                        // A non-null result from ControlIfAbortedByUser is returned as the reply
                        // and the switch is skipped.
                        retStr = GlobalFuntions.ControlIfAbortedByUser(op);

                        if (retStr == null)
                        {
                            // Ops are compared as exact strings; an op that matches no case gets
                            // the UNKNOWOPERATION reply.
                            switch (op)
                            {
                                case Operation.DoLogin:
                                    retStr = Login(json);
                                    break;
                                // DoClose and Abort only set global flags and leave retStr null,
                                // so no reply text is produced for them.
                                case Operation.DoClose:
                                    GlobalVars.CloseProgram = true;
                                    break;
                                case Operation.Abort:
                                    GlobalVars.aborted = true;
                                    break;
                                case Operation.GETVerHost:
                                    if (GlobalVars.HostVersion == null)
                                    {
                                        // HostVersion is normally filled by Login, so GetVersion
                                        // runs only when the login could not read the version.
                                        retStr = GetVersion();
                                    }
                                    else
                                    {
                                        // The cached version goes out in the same reply as
                                        // GetVersion's.
                                        retStr = JSONManager.PrepareDataToSend(Operation.GETVerHost, null, null, null, null, PrepareVersionData(GlobalVars.HostVersion));
                                    }
                                    break;
                                case Operation.GETLSNode:
                                    retStr = GetNodeList();
                                    break;
                                case Operation.GETLSVM:
                                    // Deprecated operation: nothing to do.
                                    break;
                                case Operation.GETLSVMDET:
                                    retStr = GetListVMDet(json);
                                    break;
                                case Operation.GetVM:
                                    // This operation never was used. Now, as a deprecated, just calls GetListVMDet();
                                    retStr = GetListVMDet(json);
                                    break;
                                case Operation.GetVMConf:
                                    // Deprecated operation: nothing to do.
                                    break;
                                case Operation.GetVMDiskInfo:
                                    // Deprecated operation: nothing to do.
                                    break;
                                // The backup and restore replies are whatever text BackupVm and
                                // RestoreVM return, including their error replies for a missing
                                // session or parameters.
                                case Operation.BKVM:
                                    retStr = BackupVm(json);
                                    break;
                                case Operation.REVM:
                                    retStr = RestoreVM(json);
                                    break;
                                case Operation.GetLSNOST:
                                    retStr = GetNodeStorage(json);
                                    break;

                                default:
                                    GlobalFuntions.WriteError(ErrorCodes.UNKNOWOPERATION.ToString(), "Unknow oepration");
                                    retStr = JSONManager.PrepareErrorToSend(op, ErrorCodes.UNKNOWOPERATION, null);
                                    break;
                            }

                            // SetlogSuccess runs only while the log result is still Running, so a
                            // result set during the operation is kept; it is checked after every
                            // dispatched op, the deprecated no-op cases included.
                            if (GlobalFuntions.GetLogResult == Log.ProgramResult.Running)
                            {
                                GlobalFuntions.SetlogSuccess();
                            }

                        }
                    }


                }

            }

            // retStr is null for an unparsed message and for the cases that produce no reply text,
            // such as DoClose, Abort and the deprecated ops.
            return retStr;
        }
    }
}
