/*
 * Runs as a Windows service. On start it loads the configuration and starts a Lauf supervisor. On
 * stop or system shutdown it stops that supervisor again.
 */
using System.ServiceProcess;

namespace SelteNor
{
    internal sealed class CloudDienst : ServiceBase
    {
        private Lauf? lauf;

        public CloudDienst()
        {
            ServiceName = Programm.DienstName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            lauf = new Lauf(Konfig.Laden());
            lauf.Start();
        }

        protected override void OnStop() => lauf?.Stop();
        protected override void OnShutdown() => lauf?.Stop();
    }
}
