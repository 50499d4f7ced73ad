// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting, over Microsoft.Extensions.Hosting.
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public interface IHostedService : Microsoft.Extensions.Hosting.IHostedService
    {
    }

    /// <summary>
    /// A hosted service with a timer: OnTimerElapsed runs every Interval seconds, one run at a time.
    /// </summary>
    public abstract class HostedServiceBase : BackgroundService, IHostedService
    {
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        /// <summary>
        /// Runs ExecuteAsync on the starting thread, so that a service's start-up work is done
        /// when the host has started.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            var execution = ExecuteAsync(stopping.Token);
            return execution.IsCompleted ? execution : Task.CompletedTask;
        }

        protected void StartTimer(TimerOptions options)
        {
            Task.Run(async () =>
            {
                while (!stopping.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(options.Interval), stopping.Token);
                        OnTimerElapsed(null);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, GetType().Name);
                    }
                }
            });
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            stopping.Cancel();
            return base.StopAsync(cancellationToken);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                stopping.Cancel();
                base.Dispose();
            }
        }
    }
}
