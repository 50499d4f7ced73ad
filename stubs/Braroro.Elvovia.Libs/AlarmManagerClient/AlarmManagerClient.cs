// Stands in for the client of the AlarmManager service: alarms go to their queues through the message broker.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Omnia.AlarmManagerClient
{
    public class AlarmManagerClientSysAlarmsConfig
    {
        public List<string> ManagedSysAlarmsCodes { get; set; }

        public bool ManageSysAlarms { get; set; }
    }

    public interface IAlarmManagerClient
    {
        void Merge(Alarm alarm, IEnumerable<string> queues);

        void Merge(List<Alarm> alarms, IEnumerable<string> queues);

        /// <summary>
        /// The open managed alarms of the asset, each with its end time set to the given time.
        /// </summary>
        List<Alarm> GetAlarmsToCloseCurrentOpenedAlarms(string associatedAsset, DateTime endTime);
    }

    /// <summary>
    /// Sends every merged alarm to the queues, and with ManageSysAlarms remembers the managed
    /// alarms merged open until they are merged closed.
    /// </summary>
    public class AlarmClient : IAlarmManagerClient
    {
        private readonly ConcurrentDictionary<string, Alarm> opened = new ConcurrentDictionary<string, Alarm>();
        private readonly AlarmManagerClientSysAlarmsConfig config;
        private readonly IMessageBroker messageBroker;

        public AlarmClient(AlarmManagerClientSysAlarmsConfig config, IMessageBroker messageBroker)
        {
            this.config = config;
            this.messageBroker = messageBroker;
        }

        public void Merge(Alarm alarm, IEnumerable<string> queues) => Merge(new List<Alarm> { alarm }, queues);

        public void Merge(List<Alarm> alarms, IEnumerable<string> queues)
        {
            foreach (var alarm in alarms ?? new List<Alarm>())
            {
                if (config.ManageSysAlarms && config.ManagedSysAlarmsCodes.Contains(alarm.Code))
                {
                    if (alarm.EndTime == null)
                    {
                        opened[alarm.Uid] = alarm;
                    }
                    else
                    {
                        opened.TryRemove(alarm.Uid, out _);
                    }
                }

                messageBroker.Send(queues, alarm);
            }
        }

        public List<Alarm> GetAlarmsToCloseCurrentOpenedAlarms(string associatedAsset, DateTime endTime) =>
            opened.Values.Where(e => e.AssociatedAsset == associatedAsset).Select(e => { e.EndTime = endTime; return e; }).ToList();
    }

    public static class AlarmManagerClientExtensions
    {
        public static void UseAlarmManagerClient(this DependencyFactoryBase factory, AlarmManagerClientSysAlarmsConfig config)
        {
            factory.Services.AddSingleton(config);
            factory.Services.AddSingleton<IAlarmManagerClient, AlarmClient>();
        }
    }
}
