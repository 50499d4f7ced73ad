/*
 * Wires the service together: it applies the microservice defaults, binds IServiceConfig to
 * ServiceConfig, registers the situation message factory and CoreService as a hosted service, and
 * sets up the alarm manager client to manage system alarms.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.OfflineManager.BusinessLogic;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.OfflineManager.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager
{
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.UseMicroserviceDefaults();
            this.RegisterConfig<IServiceConfig, ServiceConfig>();

            RegisterType<ISituationMessageFactory, SituationMessageFactory>();

            this.RegisterService<CoreService>();
            // SYS_DOWNBYUSER must match the Code that CoreService sets on the alarms it creates
            // and filters on when it closes them.
            this.UseAlarmManagerClient(new AlarmManagerClientSysAlarmsConfig { ManagedSysAlarmsCodes = new List<string> { "SYS_DOWNBYUSER" }, ManageSysAlarms = true });
        }
    }
}
