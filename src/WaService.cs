using System.ServiceProcess;
using BrineLix.Messaging;

namespace BrineLix {
    // خدمة ويندوز: تشغّل محرك الإرسال بالخلفية (/service)
    public class WaService : ServiceBase {
        public WaService() {
            ServiceName = AppInfo.ServiceName;
        }

        // Engine.Start returns at once and runs its own thread.
        protected override void OnStart(string[] args) { Engine.Start(); }

        protected override void OnStop() { Engine.Stop(); }
    }
}
