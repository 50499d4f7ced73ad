/*
 * Wires the service together. It binds ILockManagerConfig to LockManagerConfig and registers
 * LockController as the HTTP controller. It maps ISituationMessageFactory to
 * SituationMessageFactory and registers CoreService and ExpiringLocksReminderTask as the two
 * hosted services.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.LockManager.Api;
using Braroro.Elvovia.TC.LockManager.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.TC.LockManager
{
    public class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        /// <inheritdoc />
        protected override void OnInitialize()
        {
            this.RegisterConfig<ILockManagerConfig, LockManagerConfig>();
            this.RegisterHostController<LockController>();
            RegisterType<ISituationMessageFactory, SituationMessageFactory>();
            this.RegisterService<CoreService>();
            this.RegisterService<ExpiringLocksReminderTask>();
        }
    }
}
