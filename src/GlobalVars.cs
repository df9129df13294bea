/*
 * Process-wide static state shared by all threads: the pipe server, the log, the current
 * connection, the debug switch, and the close and abort flags.
 */
namespace RalraVel
{
    internal class GlobalVars
    {  
        public static nsoftware.IPWorksIPC.PipeServer? Pipe;
        public static Log? log;
        public static bool CloseProgram;
        public static string? ConnectionId { get; set; }
        public static string? HostVersion { get; set;}
        public static bool Debug { get; set; }

        public static bool aborted = false;


    }
}
