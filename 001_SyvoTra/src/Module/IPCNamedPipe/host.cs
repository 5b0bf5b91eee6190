/*
 * Gives one shared instance that holds a WCF ServiceHost and reports the host's communication
 * state as text.
 */
using System;
using System.ServiceModel;

namespace SyvoTra.Module.IPCNamedPipe
{
    public class host
    {
        private ServiceHost _serviceHost;
        private static host _instance = null;

        public static host Instance()
        {
            if (_instance == null)
            {
                _instance = new host();
            }
            return _instance;
        }

        private host()
        {

        }

        public void OpenHost(Action updateUI) 
        {
           
        }


        public string HostState()
        {
            // Gives the CommunicationState name, such as Opened or Faulted.
            return _serviceHost.State.ToString();
        }
    }
   
}
