/*
 * Starts the pipe server, then dispatches its events every 10 ms until CloseProgram is set or no
 * pipe could be created.
 */
namespace RalraVel
{
    internal class Program
    {        
        private static ManualResetEvent exitEvent = new ManualResetEvent(false);
        static void Main(string[] args)
        {
            GlobalVars.Debug = false;                    
            PipeManager pipeManager = new PipeManager();         

            while(!GlobalVars.CloseProgram)
            {
                if(GlobalVars.Pipe == null){ break; }                
                GlobalVars.Pipe.DoEvents();
                System.Threading.Thread.Sleep(10);
            }           
        }
    }
}
