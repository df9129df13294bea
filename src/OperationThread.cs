/*
 * Runs one pipe request on a worker thread. Execute passes the request to the shared
 * OperationManager, sends any non-null reply to the connection that sent the request, and then
 * raises OnTerminate.
 */
namespace RalraVel
{
    public class OperationThread
    {
        public delegate void OnTerminateHandler();
        public event OnTerminateHandler? OnTerminate;

        private string _OperationJSON;
        private string _ConnetionID;
        private OperationManager _operationManager;

        public OperationThread(string operationJSON, string connetionID, ref OperationManager operationManager) {

            _OperationJSON = operationJSON;
            _ConnetionID = connetionID;
            _operationManager = operationManager;
        }

        public void Execute()
        {
            // A null result sends nothing back to the client, but OnTerminate still fires.
            string ? Result =_operationManager.DoOperation(_OperationJSON);

            if (GlobalVars.Pipe != null)
            {
                if (Result != null)
                {
                    GlobalVars.Pipe.SendLine(_ConnetionID, Result);
                }
            }

            if (OnTerminate != null)
            {                
                OnTerminate();
            }
        }
    }
}
