/*
 * Runs the lock service in-process over a fresh copy of the sample tables and drives it through
 * its HTTP API, checking both the boolean each call returns and the lock stored afterwards. Tests
 * that expect a notification subscribe to the notification queue before acting, then require
 * exactly one situation and check its type and subtype codes, recipients and parameters. The timer
 * tests shorten the timer intervals through configuration overrides and poll until the background
 * work shows its effect. The last test calls the situation factory directly to pin how it finds
 * objects and which parameters it leaves out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.LockManager;
using Braroro.Elvovia.TC.LockManager.Api;
using Braroro.Elvovia.TC.LockManager.Config;
using Xunit;

namespace Tests
{
    public class LockManagerTests
    {
        private const string Device = "a0000000-0000-4000-8000-000000000004";
        private const string Bom = "a0000000-0000-4000-8000-000000000005";
        /// <summary>
        /// Computed once when the class is first used, so every test locks with the same
        /// expiration; an hour ahead keeps these locks unexpired for the length of a test.
        /// </summary>
        private static readonly DateTime Later = DateTime.UtcNow.AddHours(1);

        /// <summary>
        /// LockManager over the sample tables, with the assets in the status map as AssetManager loads them.
        /// </summary>
        private static Task<ServiceHost> Start(params string[] overrides)
        {
            var folder = ServiceHost.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "statusmap"));
            // Gives the status map the same asset table the database holds; the description checks
            // in the factory test depend on these assets.
            File.Copy(Path.Combine(folder, "db/Asset.json"), Path.Combine(folder, "statusmap/Asset.json"));
            return ServiceHost.Start(args => ServiceProgram.Build(DependencyFactory.Instance, args), "src/Braroro.Elvovia.TC.LockManager/appsettings.json", folder, overrides);
        }

        /// <summary>
        /// Sends the body as JSON and reads the response body as a bare boolean, which is how the
        /// endpoints used here report success or refusal.
        /// </summary>
        private static async Task<bool> Post(ServiceHost host, string path, object body) =>
            await (await host.Http.PostAsJsonAsync(path, body)).Content.ReadFromJsonAsync<bool>();

        private static Task<bool> Lock(ServiceHost host, long userId, DateTime expiration) =>
            Post(host, "api/LockObject", new { objectTypeId = 1, userId, objectId = Device, expirationTime = expiration });

        /// <summary>
        /// Reads the lock state of the sample device, deserialized with the shared serializer
        /// options rather than the defaults.
        /// </summary>
        private static Task<GetLockByObjectResultDto> GetLock(ServiceHost host) =>
            host.Http.GetFromJsonAsync<GetLockByObjectResultDto>($"api/GetLockByObject?objectTypeId=1&objectId={Device}", TextJsonSerializer.Options);

        /// <summary>
        /// The single situation sent, with its parameters by key.
        /// </summary>
        private static (SituationMessage Situation, Dictionary<string, object> Parameters) Single(ConcurrentQueue<object> messages)
        {
            // Fails unless exactly one message arrived, it is a situation collection and that
            // collection holds exactly one situation; a duplicate parameter key would make
            // ToDictionary throw.
            var situation = Assert.Single(Assert.IsType<SituationCollection>(Assert.Single(messages)));
            return (situation, situation.Parameters.ToDictionary(e => e.Key, e => e.Value));
        }

        [Fact]
        public async Task Ping()
        {
            await using var host = await Start();

            Assert.Equal("Braroro.Elvovia.TC.LockManager", await host.Http.GetStringAsync("api/ping"));
        }

        [Fact]
        public async Task LockObjectRefusesAnotherUserWhileUnexpired()
        {
            await using var host = await Start();

            Assert.True(await Lock(host, 1, Later));
            // A second user is refused while the first user's lock is unexpired, but the holder
            // may lock again and move the expiration further out.
            Assert.False(await Lock(host, 2, Later));
            Assert.True(await Lock(host, 1, Later.AddHours(1)));
        }

        [Fact]
        public async Task UpdateLockExpirationTimeIsStored()
        {
            await using var host = await Start();
            await Lock(host, 1, Later);

            Assert.True(await Post(host, "api/UpdateLockExpirationTime", new { objectTypeId = 1, objectId = Device, expirationTime = Later.AddDays(1) }));

            // DateTime equality compares ticks, so the expiration must come back from storage with
            // full precision.
            Assert.Equal(Later.AddDays(1), (await GetLock(host)).Lock.LockExpirationTime);
        }

        [Fact]
        public async Task UnlockObjectByAnotherUserTellsTheHolder()
        {
            await using var host = await Start();
            var messages = host.Listen("NotificationOutputQueue");
            await Lock(host, 1, Later);

            // User 2 releases a lock held by user 1; the situation goes to the holder and carries
            // the requester's id, full name and note.
            Assert.True(await Post(host, "api/UnlockObject", new { objectTypeId = 1, objectId = Device, userId = 2, note = "Needed now" }));

            Assert.False((await GetLock(host)).IsLocked);
            var (situation, parameters) = Single(messages);
            Assert.Equal((20, 5), (situation.TypeCode, situation.SubTypeCode));
            Assert.Equal(new[] { 1 }, situation.UsersId);
            // The id arrives boxed as a long, so the expected value is written as 2L for the
            // comparison to pass.
            Assert.Equal(2L, parameters["REQUESTINGUSERID"]);
            Assert.Equal("Operator Two", parameters["REQUESTINGUSERFULLNAME"]);
            Assert.Equal("Needed now", parameters["NOTE"]);

            await Lock(host, 1, Later);
            // When the holder releases its own lock no further situation is sent, so the queue
            // still holds only the first one.
            Assert.True(await Post(host, "api/UnlockObject", new { objectTypeId = 1, objectId = Device, userId = 1 }));
            Assert.Single(messages);
        }

        [Fact]
        public async Task RequestChangeLockUserTellsTheHolder()
        {
            await using var host = await Start();
            var messages = host.Listen("NotificationOutputQueue");
            await Lock(host, 1, Later);

            // Only asks for the lock; the holder, user 1, is the recipient and user 2 appears as
            // the requester.
            Assert.True(await Post(host, "api/RequestChangeLockUser", new { objectTypeId = 1, newUserId = 2, objectId = Device }));

            var (situation, parameters) = Single(messages);
            Assert.Equal((20, 1, 1), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
            Assert.Equal(2L, parameters["REQUESTINGUSERID"]);
        }

        [Fact]
        public async Task ChangeLockUserMovesTheLock()
        {
            await using var host = await Start();
            var messages = host.Listen("NotificationOutputQueue");
            await Lock(host, 1, Later);

            Assert.True(await Post(host, "api/ChangeLockUser", new { objectTypeId = 1, newUserId = 2, objectId = Device, expirationTime = Later }));

            // The lock now belongs to the new user, who is also the one notified.
            Assert.Equal(2, (await GetLock(host)).Lock.UserId);
            var (situation, _) = Single(messages);
            Assert.Equal((20, 2, 2), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
        }

        [Fact]
        public async Task AcceptUnLockObjectReleasesTheLock()
        {
            await using var host = await Start();
            var messages = host.Listen("NotificationOutputQueue");
            await Lock(host, 1, Later);

            // The lock is released and the notice goes to newUserId rather than to the holder.
            Assert.True(await Post(host, "api/AcceptUnLockObject", new { objectTypeId = 1, objectId = Device, userId = 1, newUserId = 2 }));

            Assert.False((await GetLock(host)).IsLocked);
            var (situation, _) = Single(messages);
            Assert.Equal((20, 6, 2), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
        }

        [Fact]
        public async Task RejectChangeLockUserSendsTheNote()
        {
            await using var host = await Start();
            var messages = host.Listen("NotificationOutputQueue");

            // No lock is taken first; the call still succeeds and the note reaches user 2.
            Assert.True(await Post(host, "api/RejectChangeLockUser", new { objectTypeId = 1, newUserId = 2, objectId = Device, note = "Still working" }));

            var (situation, parameters) = Single(messages);
            Assert.Equal((20, 3, 2), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
            Assert.Equal("Still working", parameters["NOTE"]);
        }

        [Fact]
        public async Task GetLockByObject()
        {
            await using var host = await Start();
            Assert.False((await GetLock(host)).IsLocked);

            await Lock(host, 1, Later);

            var result = await GetLock(host);
            Assert.True(result.IsLocked);
            Assert.Equal((1, Device), (result.Lock.UserId.Value, result.Lock.ObjectId));
        }

        [Fact]
        public async Task UpkeepDeletesExpiredLocks()
        {
            // A timer interval of 1 lets the upkeep run often enough for a lock that expires two
            // seconds in to be removed within the polling deadline.
            await using var host = await Start("LockManager:Timer:Interval=1");
            await Lock(host, 1, DateTime.UtcNow.AddSeconds(2));

            // Asks the lock agent directly instead of the API, and polls until the lock is gone or
            // the default timeout fails the test.
            await ServiceHost.Until(() => host.Get<ILockAgent>().GetLockByObject(1, Device) == null);
        }

        [Fact]
        public async Task ExpiringLockIsRemindedOnce()
        {
            // Both timers run at an interval of 1, and with a check period of 7200 a lock expiring
            // in an hour is due for a reminder.
            await using var host = await Start("LockManager:Timer:Interval=1", "LockManager:TimerExpiringLocksReminder:Interval=1", "LockManager:CheckPeriod=7200");
            var messages = host.Listen("NotificationOutputQueue");
            await Lock(host, 1, Later);

            await ServiceHost.Until(() => !messages.IsEmpty);
            // Waits through further timer runs after the first reminder, so a repeated reminder
            // for the same lock would show up as a second message.
            await Task.Delay(2500);

            var (situation, _) = Single(messages);
            Assert.Equal((20, 4, 1), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
            // The key joins the device id with the expiration in round-trip format, so the same
            // lock with another expiration gets another key.
            Assert.Equal($"LockExpiringReminder_{Device}_{Later:O}", situation.DeduplicationKey);
        }

        [Fact]
        public async Task SituationFactoryRules()
        {
            await using var host = await Start();
            var factory = host.Get<ISituationMessageFactory>();
            // A factory with an empty notification configuration list, built over the host's own
            // status map and agents.
            var unconfigured = new SituationMessageFactory(new LockManagerConfig { NotificationConfigs = new List<NotificationConfig>() },
                host.Get<IStatusMap>(), host.Get<INotificationAgent>(), host.Get<ILockAgent>());

            // With no configuration for the use case the factory returns null, while an unknown
            // object under a configured use case yields an empty result.
            Assert.Null(unconfigured.Create(1, Device, Later, NotificationUseCase.AcceptUnlockDevice, null, 1));
            Assert.Empty(factory.Create(1, "unknown", Later, NotificationUseCase.AcceptUnlockDevice, null, 1));

            // The device id is passed in upper case and still found, so object ids are matched
            // without regard to case; an empty note is kept as an empty NOTE parameter.
            var device = factory.Create(1, Device.ToUpper(), Later, NotificationUseCase.ChangeLockUserRequested, 2, 1, "").Single();
            Assert.Equal("C12 (DET) Main St / 1st Ave Loop detector 1", device.Parameters.Single(e => e.Key == "OBJECTDESCRIPTION").Value);
            Assert.Equal("", device.Parameters.Single(e => e.Key == "NOTE").Value);
            Assert.Equal("Operator Two", device.Parameters.Single(e => e.Key == "REQUESTINGUSERFULLNAME").Value);

            // With null in the first and fifth arguments and no note, the situation still gets a
            // description but no NOTE or requesting-user parameters and no recipient list.
            var bom = factory.Create(null, Bom, Later, NotificationUseCase.ChangeLockUserRequested, null, 1).Single();
            Assert.Equal("Bus stop board 3", bom.Parameters.Single(e => e.Key == "OBJECTDESCRIPTION").Value);
            Assert.DoesNotContain(bom.Parameters, e => e.Key == "NOTE" || e.Key.StartsWith("REQUESTINGUSER"));
            Assert.Null(bom.UsersId);
        }
    }
}
