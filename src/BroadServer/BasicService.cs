using System;
using System.IO;
using System.Threading;

using ServerUtility;

namespace BroadServer
{
    /// <summary>
    /// The start: BroadNetwork's InitInstance, then its Update in a loop until Ctrl+C
    /// </summary>
    public class BasicService
    {
        private bool _running = true;

        /// <summary>
        /// args[0] is the settings file, else BroadServer.xml beside the program
        /// </summary>
        public static void Main(string[] args)
        {
            string configureFileName = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BroadServer.xml");
            BasicService service = new BasicService();
            BroadNetwork.Instance.InitInstance(service, configureFileName);

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                AsyncQueue.Instance.Enqueue(() =>
                {
                    BroadNetwork.Instance.DestoryInstance();
                    service._running = false;
                });
            };
            while (service._running)
            {
                BroadNetwork.Instance.Update();
                Thread.Sleep(1);
            }
        }
    }
}
