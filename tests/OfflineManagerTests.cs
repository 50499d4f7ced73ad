/*
 * Runs the offline service together with the asset service and a diagnostic service, all over one
 * test folder, with the request table seeded before start and a timer interval of 1 so requests
 * are processed quickly. Each test waits until request statuses, alarms or situations show the
 * outcome, then checks the asset's disabled flag in both the asset store and the status map, the
 * diagnostic status, the panel table, the alarms and the situations. One test points the offline
 * service at a port where nothing listens and brings the diagnostic service up there later, to
 * show that requests wait rather than fail.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.Requests;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.DiagnosticManagerClient;
using Braroro.Elvovia.TC.Omnia.OfflineManager;
using Xunit;

namespace Tests
{
    public class OfflineManagerTests
    {
        private const string Crossing = "a0000000-0000-4000-8000-000000000006";
        private const string Bom = "a0000000-0000-4000-8000-000000000005";
        private const string Device = "a0000000-0000-4000-8000-000000000004";

        /// <summary>
        /// OfflineManager with AssetManager and the DiagnosticManager beside it, sharing one folder.
        /// </summary>
        private sealed class Services : IAsyncDisposable
        {
            /// <summary>
            /// The test folder all three services share; its db holds the tables the assertions
            /// read back.
            /// </summary>
            public string Folder;
            public ServiceHost Assets, Diagnostics, Offline;
            public ConcurrentQueue<object> Alarms, Situations;
            /// <summary>
            /// The request table on disk, keyed by request id as text; the tests read request
            /// statuses from it.
            /// </summary>
            public JsonTable<RequestDto> Requests;

            public static async Task<Services> Start(string diagnosticsUri, params RequestDto[] requests)
            {
                var services = new Services { Folder = ServiceHost.NewFolder() };
                services.Requests = new JsonTable<RequestDto>(services.Folder + "/db", "Request", e => e.RequestID.ToString());
                // Clears the sample requests so the table holds only those the test passes in.
                services.Requests.DeleteAll();
                services.Requests.Set(requests, null, null);
                services.Assets = await AssetManagerTests.Start(services.Folder);
                // Null asks for a diagnostic service over the same folder; any other value is used
                // as the address exactly as given, even one where nothing listens.
                if (diagnosticsUri == null)
                {
                    services.Diagnostics = await StartDiagnostics(services.Folder);
                    diagnosticsUri = services.Diagnostics.Http.BaseAddress.ToString();
                }

                // Started after the asset service, so the asset address it is given is already
                // live; the timer interval of 1 makes it poll the request table often.
                services.Offline = await ServiceHost.Start(args => ServiceProgram.Build(DependencyFactory.Instance, args), "src/Braroro.Elvovia.TC.Omnia.OfflineManager/appsettings.json", services.Folder,
                    "ServiceConfig:Timer:Interval=1", "ServiceConfig:AssetManagerBaseUri=" + services.Assets.Http.BaseAddress, "ServiceConfig:DiagnosticManagerBaseUri=" + diagnosticsUri);
                services.Alarms = services.Offline.Listen("AlarmQueue");
                services.Situations = services.Offline.Listen("NotificationManagerQueue");
                return services;
            }

            public static Task<ServiceHost> StartDiagnostics(string folder, params string[] overrides) =>
                ServiceHost.Start(DiagnosticManager.Program.Build, "stubs/DiagnosticManager/appsettings.json", folder, overrides);

            /// <summary>
            /// Reads the table from disk on every call, so polling sees the offline service's
            /// updates.
            /// </summary>
            public RequestStatus Status(int id) => Requests.Get(id.ToString()).Status;

            /// <summary>
            /// Reads the diagnostic service's in-memory status by asset; an asset it never received
            /// makes the indexer throw KeyNotFoundException.
            /// </summary>
            public DiagnosticStatus Diagnostic(string asset) => Diagnostics.Get<ConcurrentDictionary<string, DiagnosticStatus>>()[asset];

            /// <summary>
            /// True only when both the asset store and the status map mark the asset disabled.
            /// </summary>
            public bool Disabled(string asset) => Assets.Get<IAssetAgent>().Select(asset).Disabled && Assets.Get<IStatusMap>().Asset.Get(asset).Disabled;

            /// <summary>
            /// Opens the panel table afresh on each call to read the offline flag stored for the
            /// asset.
            /// </summary>
            public bool PanelOffline(string asset) => new JsonTable<Panel>(Folder + "/db", "Panel", e => e.AssetGuid).Get(asset).Offline;

            /// <summary>
            /// The situations sent so far, each collection in the order sent.
            /// </summary>
            public SituationMessage[][] SentSituations() => Situations.Cast<SituationCollection>().Select(e => e.ToArray()).Where(e => e.Length > 0).ToArray();

            public async ValueTask DisposeAsync()
            {
                // The offline service is stopped first, before the services it calls; Diagnostics
                // stays null when a test gave its own address and started none.
                await Offline.DisposeAsync();
                await Assets.DisposeAsync();
                await (Diagnostics?.DisposeAsync() ?? ValueTask.CompletedTask);
            }
        }

        /// <summary>
        /// Every request starts at the same fixed UTC time, and its command parameters keep the
        /// order given.
        /// </summary>
        private static RequestDto Request(int id, string type, string asset, params (string Name, string Value)[] parameters) => new RequestDto
        {
            RequestID = id,
            Type = type,
            AssetGUID = Guid.Parse(asset),
            StartTime = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc),
            Command = new RequestCommand { Parameters = parameters.Select(e => new RequestParameter { ParameterName = e.Name, ParameterValue = e.Value }).ToList() }
        };

        /// <summary>
        /// FROMUTC defaults to the same instant as the request's start time, and USERID 1 makes
        /// user 1 the recipient of situations about the request.
        /// </summary>
        private static RequestDto Offline(int id, string asset, string from = "2026-12-14T08:00:00Z", string expiration = "2030-01-31T18:00:00Z") =>
            Request(id, "FORCE_OFFLINE", asset, ("USERFULLNAME", "Operator One"), ("REASON", "Maintenance"), ("NOTE", "Button replaced"), ("FROMUTC", from), ("EXPIRATIONUTC", expiration), ("USERID", "1"));

        /// <summary>
        /// Alarm times are expected as local-time text in this format, so the expected text is
        /// built the same way and the tests pass in any time zone.
        /// </summary>
        private static string Local(DateTime utc) => utc.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss");

        [Fact]
        public async Task ForceOfflineDisablesTheAssetAndRaisesTheAlarm()
        {
            await using var services = await Services.Start(null, Offline(1, Crossing));

            await ServiceHost.Until(() => services.Status(1) == RequestStatus.Accepted && services.SentSituations().Any());

            Assert.True(services.Disabled(Crossing));
            Assert.Equal(100, services.Diagnostic(Crossing).Status);
            var alarm = Assert.IsType<Alarm>(Assert.Single(services.Alarms));
            // The alarm is open, with no end time, and is tied to the crossing asset.
            Assert.Equal(("SYS_DOWNBYUSER", Crossing, "7", null), (alarm.Code, alarm.AssociatedAsset, alarm.ExternalId, alarm.EndTime));
            // Parameters come in a fixed order, each key followed by its value: who took the asset
            // down, reason, note, start and expiration, the last two as local-time text.
            Assert.Equal(new object[] { "DOWN BY", "Operator One", "REASON", "Maintenance", "NOTE", "Button replaced", "FROM", Local(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc)), "EXPIRATION", Local(new DateTime(2030, 1, 31, 18, 0, 0, DateTimeKind.Utc)) },
                alarm.Parameters.SelectMany(e => new[] { e.Key, e.Value }));
            var situation = Assert.Single(Assert.Single(services.SentSituations()));
            Assert.Equal((10, 1), (situation.TypeCode, situation.SubTypeCode));
            Assert.True(services.PanelOffline(Crossing));
        }

        [Fact]
        public async Task ForceOnlineEnablesTheAssetAndClosesTheAlarmInTheSameTick()
        {
            // Request 1 takes the crossing offline; requests 2 and 3 bring the crossing and the
            // bom online.
            await using var services = await Services.Start(null, Offline(1, Crossing), Request(2, "FORCE_ONLINE", Crossing), Request(3, "FORCE_ONLINE", Bom));

            await ServiceHost.Until(() => services.Status(2) == RequestStatus.Accepted && services.Status(3) == RequestStatus.Accepted && services.SentSituations().Any());

            Assert.False(services.Assets.Get<IAssetAgent>().Select(Crossing).Disabled || services.Assets.Get<IStatusMap>().Asset.Get(Crossing).Disabled);
            // Going online leaves the crossing a diagnostic status of 0 with one BACKONLINE
            // parameter, while the bom, never forced offline here, gets status 1.
            Assert.Equal((0, "BACKONLINE"), (services.Diagnostic(Crossing).Status, services.Diagnostic(Crossing).Parameters.Single().Key));
            Assert.Equal(1, services.Diagnostic(Bom).Status);
            var alarms = services.Alarms.Cast<Alarm>().ToArray();
            Assert.Equal(2, alarms.Length);
            // The second alarm reuses the first alarm's uid and carries an end time equal to the
            // requests' shared start time, which closes the open alarm.
            Assert.Equal((alarms[0].Uid, new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc)), (alarms[1].Uid, alarms[1].EndTime.Value.ToUniversalTime()));
            Assert.False(services.PanelOffline(Crossing));
            // The situations of one tick travel in one collection.
            Assert.Equal(new[] { 1, 3, 3 }, Assert.Single(services.SentSituations()).Select(e => e.SubTypeCode));
        }

        [Fact]
        public async Task NearExpirationIsWarnedOnce()
        {
            // Ten minutes ahead, in the same UTC format the requests use, so this expiration is
            // near while the default one is far off.
            var expiration = DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var near = Offline(1, Crossing, expiration: expiration);
            var far = Offline(2, Bom);
            // Without USERID there is no one to warn; the other warning still goes out.
            var noUser = Request(3, "FORCE_OFFLINE", Device, ("EXPIRATIONUTC", expiration));
            // Marking all three accepted beforehand leaves only the expiration check to act on
            // them.
            near.Status = far.Status = noUser.Status = RequestStatus.Accepted;
            await using var services = await Services.Start(null, near, far, noUser);

            await ServiceHost.Until(() => services.SentSituations().Any());
            // Gives the timer further runs, so a second warning for the same request, or one for
            // the far request, would be caught.
            await Task.Delay(2500);

            var situation = Assert.Single(Assert.Single(services.SentSituations()));
            // The one warning is for the near request and goes to its USERID, user 1.
            Assert.Equal((10, 2, 1), (situation.TypeCode, situation.SubTypeCode, situation.UsersId.Single()));
        }

        [Fact]
        public async Task RequestStaysPendingWhileAServiceRefusesOrIsAway()
        {
            // Binding to port 0 gets a free port from the system; stopping the listener leaves
            // nothing there, so the diagnostic address refuses connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            const string NewAsset = "d0000000-0000-4000-8000-000000000001";
            await using var services = await Services.Start($"http://127.0.0.1:{port}/", Offline(1, Bom), Offline(2, NewAsset));

            // AssetManager refuses the unknown asset; the DiagnosticManager cannot be reached.
            await Task.Delay(2500);
            // After several timer runs neither request has been accepted or given up on; both stay
            // pending to be tried again.
            Assert.Equal((RequestStatus.Pending, RequestStatus.Pending), (services.Status(1), services.Status(2)));

            var asset = new Asset { Uid = NewAsset, ExternalKey = "NEW-1", Type = AssetType.Bom };
            services.Assets.Get<IAssetAgent>().Insert(asset);
            // The asset is added to both the store and the status map, the two places the Disabled
            // check reads.
            services.Assets.Get<IStatusMap>().Asset.Set(asset);
            // This Urls override comes after the default one in the argument list, so the
            // diagnostic service binds the port the offline service was given; assigning it to
            // Diagnostics also makes DisposeAsync stop it.
            services.Diagnostics = await Services.StartDiagnostics(services.Folder, $"Urls=http://127.0.0.1:{port}");

            // Once both services answer, later ticks accept both pending requests without them
            // being submitted again.
            await ServiceHost.Until(() => services.Status(1) == RequestStatus.Accepted && services.Status(2) == RequestStatus.Accepted);
            Assert.True(services.Disabled(NewAsset));
        }

        [Fact]
        public async Task AlarmParameterMapping()
        {
            // Other offsets are mapped to the same instant; missing names are left out.
            var request = Request(1, "FORCE_OFFLINE", Crossing, ("REASON", "Works"), ("NOTE", ""), ("FROMUTC", "2021-03-01T14:00:00Z"), ("EXPIRATIONUTC", "2021-03-01T16:30:00+01:00"));
            // Without REASON, NOTE and EXPIRATIONUTC the request is still accepted, with one alarm.
            var bare = Request(2, "FORCE_OFFLINE", Device, ("FROMUTC", "2021-03-01T14:00:00Z"));
            // A time in another format stops the request before its alarm.
            var unreadable = Offline(3, Bom, from: "2021-03-01 14:00");
            await using var services = await Services.Start(null, request, bare, unreadable);

            // Request 3 is not waited for, since it stays pending.
            await ServiceHost.Until(() => services.Status(1) == RequestStatus.Accepted && services.Status(2) == RequestStatus.Accepted);
            // Extra ticks give request 3 several chances to be processed before its status is
            // checked.
            await Task.Delay(1500);

            var alarms = services.Alarms.Cast<Alarm>().ToLookup(e => e.AssociatedAsset);
            // The bare request yields a single parameter, keyed FROM.
            Assert.Equal("FROM", Assert.Single(Assert.Single(alarms[Device]).Parameters).Key);
            var alarm = Assert.Single(alarms[Crossing]);
            // An empty NOTE is still sent and no DOWN BY appears without USERFULLNAME; the
            // expiration of 16:30 at +01:00 is the same instant as 15:30 UTC.
            Assert.Equal(new object[] { "REASON", "Works", "NOTE", "", "FROM", Local(new DateTime(2021, 3, 1, 14, 0, 0, DateTimeKind.Utc)), "EXPIRATION", Local(new DateTime(2021, 3, 1, 15, 30, 0, DateTimeKind.Utc)) },
                alarm.Parameters.SelectMany(e => new[] { e.Key, e.Value }));
            Assert.Equal(RequestStatus.Pending, services.Status(3));
        }
    }
}
