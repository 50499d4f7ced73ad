/*
 * Runs periodic lock maintenance as a hosted service. ExecuteAsync only starts the timer
 * configured by lockManagerConfig.Timer and returns at once. Each OnTimerElapsed callback asks
 * ILockAgent to update locks using CheckPeriod and then to delete expired ones.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.LockManager.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;

namespace Braroro.Elvovia.TC.LockManager
{
    /// <summary>
    /// Core service for LockManager
    /// </summary>
    /// <remarks>
    /// <para>For more information on implementing a service, see http://go.microsoft.com/fwlink/?LinkId=260881</para>
    /// </remarks>
    public class CoreService : HostedServiceBase
    {
        private readonly ILockManagerConfig lockManagerConfig;
        private readonly ILockAgent lockAgent;
        public CoreService(ILockManagerConfig lockManagerConfig, ILockAgent lockAgent)
        {
            this.lockAgent = lockAgent ?? throw new ArgumentNullException(nameof(lockAgent));
            this.lockManagerConfig = lockManagerConfig ?? throw new ArgumentNullException(nameof(lockManagerConfig));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            base.StartTimer(lockManagerConfig.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(Object state)
        {
            try
            {
                // UpdateLock runs before DeleteExpiredLocks within one tick. If UpdateLock throws,
                // deletion is skipped for that tick and the error is only logged, so the next tick
                // tries both again.
                lockAgent.UpdateLock(lockManagerConfig.CheckPeriod);
                lockAgent.DeleteExpiredLocks();
            }
            catch (Exception ex)
            {
                Logger.Error("Error while accomplishing the task", ex);
            }
        }
    }
}
