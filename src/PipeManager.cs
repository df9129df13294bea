/*
 * Runs the named pipe server that receives requests from a client and sends replies and progress
 * back. Construction creates the pipe and starts listening. Its events fire from the DoEvents loop
 * in Main, and each incoming line goes to a new OperationThread on its own thread; all of these
 * share one OperationManager. A disconnect finalizes the log and sets the flag that ends Main's
 * loop, and a request whose terminate field is "1" sets the same flag after its reply is sent.
 */
using System;
using System.Diagnostics;
using Renci.SshNet.Security;

namespace RalraVel
{
    internal class PipeManager
    {
        /// <summary>
        /// This one instance is passed to every OperationThread, so concurrent requests run on the
        /// same manager.
        /// </summary>
        private OperationManager operationManager = new OperationManager();

        public PipeManager()
        {
            if (GlobalVars.Debug)
            {
                Console.WriteLine("Setup Pipe");
            }
            SetUpPipe();

            if(GlobalVars.Pipe != null)
            {
                if(GlobalVars.Debug)
                {
                    Console.WriteLine($"Pipe created with name: {GlobalVars.Pipe.PipeName}");
                }
            }
        }


        private void SetUpPipe()
        {
            try
            {
                int nProcessid = Process.GetCurrentProcess().Id;
                GlobalVars.Pipe  = new nsoftware.IPWorksIPC.PipeServer();
                // The name includes the process id, for example id 4321 gives "IBPM4321", so each
                // running instance listens on its own pipe.
                GlobalVars.Pipe.PipeName = "IBPM" + nProcessid.ToString();
                GlobalVars.Pipe.RuntimeLicense = GlobalConstants.PipeLicenseRuntime;
                // The handlers are attached before StartListening so that no early event is
                // missed.
                GlobalVars.Pipe.OnConnected += OnConnected;
                GlobalVars.Pipe.OnDataIn += OnDataIn;
                GlobalVars.Pipe.OnDisconnected += OnDisconnected;
                GlobalVars.Pipe.StartListening();
            }
            catch (Exception ex) 
            {
                // Without a listening pipe there is nobody to serve: the program ends.
                GlobalVars.Pipe = null;
                if(GlobalVars.Debug)
                {
                    Console.WriteLine($"SetUpPipe EX: {ex.Message}");
                }                
            }           
        }
        private void OnTerminate()
        {
            GlobalVars.CloseProgram = true;
        }
        /// <summary>
        /// Get value of terminate in json 
        /// </summary>
        /// <param name="sJson"></param>
        /// <returns></returns>
        private bool GetTerminate(string sJson)
        {
            nsoftware.IPWorks.JSON jsonResult  = JSONManager.ParseJSONFromString(sJson, false);
            bool bTerminate = false;
            if (jsonResult != null)
            {
                if (jsonResult.TryXPath("$.terminate"))
                {
                    // Only the exact text "1" ends the program; "true", "0" or a missing field
                    // leave it running.
                    bTerminate = jsonResult.XText == "1";
                }
            }
            return bTerminate;
        }

        private void DoOperation(string sJson, string ConnectionId)
        {
            bool bTerminate = GetTerminate(sJson);

            OperationThread thread = new OperationThread(sJson, ConnectionId, ref operationManager);            

            // Only requests flagged with terminate subscribe, so other requests never set
            // CloseProgram.
            if(bTerminate)
                thread.OnTerminate += OnTerminate;           
            
            // Each request gets its own thread, so OnDataIn returns at once and the DoEvents loop
            // keeps pumping events while the operation runs.
            System.Threading.Thread operation = new System.Threading.Thread(thread.Execute);
            operation.Start();

        }       

        public void OnConnected(object sender, nsoftware.IPWorksIPC.PipeServerConnectedEventArgs e)
        {
            if(GlobalVars.Pipe != null)
            {
                // Only the latest connection id is kept, and the status, download and upload
                // messages are sent to that connection.
                GlobalVars.ConnectionId = e.ConnectionId;

                if (GlobalVars.Debug)
                {
                    Console.WriteLine($"Connected pipe with connection id of: {e.ConnectionId}");
                }
            }              
        }

        private void OnDisconnected(object sender, nsoftware.IPWorksIPC.PipeServerDisconnectedEventArgs e)
        {
            if (GlobalVars.Debug)
            {
                Console.WriteLine($"Disconnected pipe with connection id of: {e.ConnectionId}");
            }

            // If nothing has recorded a result by now, the run counts as a success before the log
            // is closed.
            if (GlobalFuntions.GetLogResult == Log.ProgramResult.Unknown)
            {
                GlobalFuntions.SetlogSuccess();
            }

            GlobalFuntions.SetLogEnd();
            // Main's polling loop stops on its next pass.
            GlobalVars.CloseProgram = true;
        }

        private void OnDataIn(object sender, nsoftware.IPWorksIPC.PipeServerDataInEventArgs e)
        {
            if (GlobalVars.Debug)
            {
                Console.WriteLine($"Dati ricevuti: {e.Text} | {e.ConnectionId == GlobalVars.ConnectionId}");
            }
            DoOperation(e.Text, e.ConnectionId);
        }

        internal static void SendLineToClient(string lines)
        {
            if (GlobalVars.Pipe != null)
            {
                // Unlike the other senders, this one writes the line to every open connection.
                if(GlobalVars.Pipe.Connections.Count > 0)
                {
                    foreach (string connectionId in GlobalVars.Pipe.Connections)
                    {
                        GlobalVars.Pipe.SendLine(connectionId, lines);
                    }
                }                
            }
        }

        internal static bool SendOperationStatus(string operation, string? node = null, string? virtualmachine = null, string? disc = null, int status = 0, double? progress = null, long? ByteSended = null, long? ByteToSend = null)
        {
            bool bSend = false;
            string? sStatus = null;
            // A null progress selects a plain status message. Any value, even zero, selects a
            // progress message that also carries the byte counts.
            if (progress == null)
            {
                sStatus = JSONManager.PrepareToSendStatus(operation, node, virtualmachine, disc, status);
            }
            else
            {
                sStatus = JSONManager.PrepareToSendProgress(operation, node, virtualmachine, disc, status, progress, ByteSended, ByteToSend);
            }


            if (sStatus != null)
            {
                if (GlobalVars.Pipe != null)
                {
                    GlobalVars.Pipe.SendLine(GlobalVars.ConnectionId, sStatus);
                    // True only means a message was built and handed to the pipe, not that the
                    // client received it.
                    bSend = true;
                }
            }

            return bSend;
        }

        internal static bool SendDonwloadCompleted(string destFileName, string sourceFileName, long fileSize)
        {
            bool bSend = false;
            string? sDowloadCompleted = JSONManager.PrepareToSendDownloadedComplete(destFileName, sourceFileName, fileSize);


            if (sDowloadCompleted != null)
            {
                if (GlobalVars.Pipe != null)
                {
                    // The result is false when the message could not be built or no pipe exists.
                    GlobalVars.Pipe.SendLine(GlobalVars.ConnectionId, sDowloadCompleted);
                    bSend = true;
                }
            }

            return bSend;
        }

        internal static bool SendUploadCompleted(string destFileName, string sourceFileName, long fileSize)
        {
            bool bSend = false;
            string? sUploadCompleted = JSONManager.PrepareToSendUploadCompleted(destFileName, sourceFileName, fileSize);


            if (sUploadCompleted != null)
            {
                if (GlobalVars.Pipe != null)
                {
                    GlobalVars.Pipe.SendLine(GlobalVars.ConnectionId, sUploadCompleted);
                    bSend = true;
                }
            }

            return bSend;
        }

    }
}
