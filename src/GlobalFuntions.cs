/*
 * Static wrappers forward logging, status and result calls to the shared log in GlobalVars and do
 * nothing when no log is set; in that case ReadInfo returns its default and GetLogResult returns
 * Unknown. Two helpers build on them: ControlIfAbortedByUser turns the shared abort flag into a
 * log entry and a ready reply, and TryToWritePath tests a destination by creating and deleting a
 * file there. Callers can use any of them before a log exists without checking for null
 * themselves.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using static System.Net.Mime.MediaTypeNames;

namespace RalraVel
{
    public class GlobalFuntions
    {       
        /// <summary>
        /// Returns null while the abort flag is clear, so callers read null as "go on". Once the
        /// flag is set, it logs the abort and returns the aborted reply for the operation, which
        /// the caller passes back as its own result.
        /// </summary>
        public static string? ControlIfAbortedByUser(string operation)
        {
            string? sResult = null;
            //Aborted by user
            if (GlobalVars.aborted)
            {
                WriteAbortByUser();
                sResult = JSONManager.PrepareAbortedByUser(operation);
            }
            return sResult;
        }    
        
        /// <summary>
        /// Try to write file to see if path is writable
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static int TryToWritePath(string path)
        {
            // Zero means the test file was both created and deleted; an exception in either step
            // gives WRITEDESTPAHT.
            int ErrCode = 0;
            int nProcessid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The file name is appended straight to path: path "D:\Dest\" with process id 42 gives
            // "D:\Dest\0042.txt". The format pads to at least four digits, so id 123456 stays
            // "123456".
            string pathTofile = path + nProcessid.ToString("0000") + ".txt";
            try
            {
                GlobalFuntions.WriteLog("Try to write test file into destionation direcoty :" + pathTofile);
                // Close releases the handle at once, because Delete would fail on a file that is
                // still open.
                File.Create(pathTofile).Close();
                GlobalFuntions.WriteLog("Delete test file ");
                // If the create succeeds and Delete then throws, the error code is still set and
                // the test file stays on disk.
                File.Delete(pathTofile);
            }
            catch (Exception e)
            {
                ErrCode = ErrorCodes.WRITEDESTPAHT;
                GlobalFuntions.WriteError(ErrCode.ToString(), "Error writing test file " + pathTofile + " :" + e.Message);
            }

            return ErrCode;
        }

        public static void WriteLog(string message)
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.WriteLog(message);
            }
        }
        public static void WriteError(string idErr, string message)
        {
            if(GlobalVars.log != null)
            {
                GlobalVars.log.WriteError(idErr,message);
            }
        }

        public static void WriteAbortByUser()
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.WriteAbortedByUser();
            }
        }

        public static void WriteWarning(string msgWarning)
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.WriteWarning(msgWarning);
            }
        }

        public static void WriteInfo(string section, string Key, string msg)
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.WriteInfo(section, Key, msg);
            }
        }
        /// <summary>
        /// When no log exists, the result is ValDefault, which is -1 unless the caller gives
        /// another value.
        /// </summary>
        public static int ReadInfo(string section, string Key, int ValDefault = -1)
        {
            int nResult = ValDefault;
            if (GlobalVars.log != null)
            {
                nResult = GlobalVars.log.ReadInfo(section, Key, ValDefault);
            }
            return nResult;
        }

        public static void WriteStatusInfo(string Key, string msg)
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.WriteStatusInfo(Key, msg);
            }
        }

        public static void SetStatus(string status, string info = "")
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.SetStatus(status, info);
            }
        }

        public static void SetLogOperation(string operation)
        {
            if(GlobalVars.log != null)
            {
                GlobalVars.log.Operation = operation;
            }
        }

        public static void SetLogEnd()
        {
            if (GlobalVars.log != null)
            {
                GlobalVars.log.SetEnd();
            }
        }

        /// <summary>
        /// With no log this reports Unknown, the same value the disconnect handler checks before
        /// marking the run a success.
        /// </summary>
        public static Log.ProgramResult GetLogResult
        {
            get
            {
                if (GlobalVars.log != null)
                {
                    return GlobalVars.log.GetResult;
                }
                return Log.ProgramResult.Unknown;
            }
        }

        public static void SetlogSuccess()
        {
            if(GlobalVars.log != null)
            {
                GlobalVars.log.SetSuccess();
            }
        }

        public static void WriteFileDownloadStat(int numfile, double TotMillisec, long ByteTransfered, string filename)
        {
            if(GlobalVars.log != null)
            {
                GlobalVars.log.WriteFileDownloadStat(numfile, TotMillisec, ByteTransfered, filename);
            }
        }
    }
}
