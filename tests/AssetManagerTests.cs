/*
 * Integration tests of the AssetManager service. Each test starts the service through ServiceHost
 * with the service's appsettings.json, a folder from ServiceHost.NewFolder and optional
 * configuration overrides. It then drives the service through the message broker or over HTTP, and
 * checks both stores: the database behind IAssetAgent and the status map behind IStatusMap.
 * Requests go out on AssetRequestTopic and answers are read from AssetResponseTopic. Each host is
 * disposed at the end of its test by await using. The last two tests call the RequestType
 * validation extensions directly, with no host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.AssetManager;
using Braroro.Elvovia.TC.Omnia.AssetManager.Logic;
using Xunit;

namespace Tests
{
    public class AssetManagerTests
    {
        /// <summary>
        /// Uids of assets the tests expect after the load at start; NewUid is one the tests add
        /// themselves.
        /// </summary>
        private const string Controller = "a0000000-0000-4000-8000-000000000001";
        private const string Light = "a0000000-0000-4000-8000-000000000002";
        private const string OtherLight = "a0000000-0000-4000-8000-000000000003";
        private const string Device = "a0000000-0000-4000-8000-000000000004";
        private const string Bom = "a0000000-0000-4000-8000-000000000005";
        private const string NewUid = "d0000000-0000-4000-8000-000000000001";

        /// <summary>
        /// Builds the host through ServiceProgram.Build with DependencyFactory.Instance, so it gets
        /// the service's own registrations; each override is a configuration Key=Value line with
        /// colons between section names.
        /// </summary>
        internal static Task<ServiceHost> Start(string folder, params string[] overrides) =>
            ServiceHost.Start(args => ServiceProgram.Build(DependencyFactory.Instance, args), "src/Braroro.Elvovia.TC.Omnia.AssetManager/appsettings.json", folder, overrides);

        /// <summary>
        /// The request's Uid is set to the type's name, so the Response seen on AssetResponseTopic
        /// can be matched to its request by Uid, as RefusedAndFailedRequests does.
        /// </summary>
        private static void Send(ServiceHost host, RequestType type, Asset asset) =>
            host.Get<IMessageBroker>().Send(new[] { "AssetRequestTopic" }, new Request(asset) { Uid = type.ToString(), Type = type });

        /// <summary>
        /// Reads the body with TextJsonSerializer.Options, whose web defaults and enum converter
        /// let camel-case names and enum names such as Bom bind.
        /// </summary>
        private static async Task<T> Read<T>(Task<HttpResponseMessage> call) => await (await call).Content.ReadFromJsonAsync<T>(TextJsonSerializer.Options);

        /// <summary>
        /// True only when the database and the status map both hold the asset as disabled, so one
        /// call checks that a change reached both stores.
        /// </summary>
        private static bool Disabled(ServiceHost host, string uid) => host.Get<IAssetAgent>().Select(uid).Disabled && host.Get<IStatusMap>().Asset.Get(uid).Disabled;

        [Fact]
        public async Task StartUpLoadFillsEveryTable()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            var map = host.Get<IStatusMap>();

            // Counts in the order Asset, Arc, ArcGeometry, Node, LogicalNode,
            // DetectionUnitLogicalNode, Path after the default load at start.
            Assert.Equal(new[] { 6, 2, 2, 3, 1, 1, 1 }, new[] { map.Asset.Count, map.Arc.Count, map.ArcGeometry.Count, map.Node.Count, map.LogicalNode.Count, map.DetectionUnitLogicalNode.Count, map.Path.Count });
        }

        [Fact]
        public async Task StartUpLoadHonoursAssetTypesAndTables()
        {
            // The :0 suffix sets the first item of a configuration array, so only traffic lights
            // are to be loaded and only into the Asset table.
            await using var host = await Start(ServiceHost.NewFolder(), "AssetManager:AssetTypesToLoad:0=TrafficLight", "AssetManager:LoadData:0=Asset");
            var map = host.Get<IStatusMap>();

            // Assert.Equal on sequences also checks order, so Light must come before OtherLight.
            Assert.Equal(new[] { Light, OtherLight }, map.Asset.GetAll().Select(e => e.Uid));
            // Arc stays empty because LoadData named only Asset.
            Assert.Equal(0, map.Arc.Count);
        }

        [Fact]
        public async Task PeriodicSyncBringsDatabaseChanges()
        {
            // Sets the sync timer's interval to 1 so that database changes reach the map while the
            // test waits.
            await using var host = await Start(ServiceHost.NewFolder(), "AssetManager:Timer:Interval=1");
            var database = host.Get<IAssetAgent>();
            var map = host.Get<IStatusMap>().Asset;

            // The changes go to the database only; the status map must get them from the periodic
            // sync.
            database.Update(database.Select(Light).Do(e => e.Description = "Changed"));
            database.Insert(new Asset { Uid = NewUid, Type = AssetType.TrafficLight, Code = "C12", ExternalKey = "TL-NEW" });
            database.Remove(new Asset { Uid = OtherLight });

            // The check is handed to ServiceHost.Until rather than asserted once, since the map
            // changes only when the timer's sync runs.
            await ServiceHost.Until(() => map.Get(Light).Description == "Changed" && map.Exists(NewUid) && !map.Exists(OtherLight));
        }

        [Fact]
        public async Task LoadAndSyncronizeEndpoints()
        {
            // LoadAtStart=false leaves the status map empty until the load endpoint is called.
            await using var host = await Start(ServiceHost.NewFolder(), "AssetManager:LoadAtStart=false");
            var map = host.Get<IStatusMap>().Asset;
            Assert.Equal(0, map.Count);

            Assert.True(await Read<bool>(host.Http.PostAsync("api/StatusMap/load", null)));
            Assert.Equal(6, map.Count);

            // Database changes made after the load; syncronize must drop OtherLight and add the
            // Infra asset.
            host.Get<IAssetAgent>().Remove(new Asset { Uid = OtherLight });
            host.Get<IAssetAgent>().Insert(new Asset { Uid = NewUid, Type = AssetType.Infra, ExternalKey = "INFRA-1" });
            Assert.True(await Read<bool>(host.Http.PostAsync("api/StatusMap/syncronize", null)));
            Assert.False(map.Exists(OtherLight));
            Assert.True(map.Exists(NewUid));
        }

        [Fact]
        public async Task BrokerRequestsAreStoredAndMirrored()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            var database = host.Get<IAssetAgent>();
            var map = host.Get<IStatusMap>().Asset;

            // Assertions follow Send at once with no wait, so each request must be fully handled
            // before Send returns.
            Send(host, RequestType.Add, new Asset { Uid = NewUid, ExternalKey = "NEW-1", Type = AssetType.Bom });
            Assert.NotNull(database.Select(NewUid));
            Assert.NotNull(map.Get(NewUid));

            // A request of type Unknown keeps the stored type.
            Send(host, RequestType.Update, new Asset { Uid = NewUid, ExternalKey = "NEW-1", Description = "Updated" });
            Assert.Equal(AssetType.Bom, database.Select(NewUid).Type);
            Assert.Equal("Updated", map.Get(NewUid).Description);

            // Disabling the controller, sent with Code C12, is expected to disable Light and
            // OtherLight too, in both stores, but to leave Device enabled.
            Send(host, RequestType.Disable, new Asset { Uid = Controller, Type = AssetType.Controller, Code = "C12", Disabled = true });
            Assert.True(Disabled(host, Controller) && Disabled(host, Light) && Disabled(host, OtherLight));
            Assert.False(Disabled(host, Device));

            Send(host, RequestType.Remove, new Asset { Uid = NewUid });
            Assert.Null(database.Select(NewUid));
            Assert.False(map.Exists(NewUid));
        }

        [Fact]
        public async Task RemoveOfInfraRemovesItsTrafficLightsOnly()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            // Three assets sharing Code I9: the Infra asset, a traffic light and a device.
            Send(host, RequestType.Add, new Asset { Uid = NewUid, ExternalKey = "INFRA-9", Type = AssetType.Infra, Code = "I9" });
            Send(host, RequestType.Add, new Asset { Uid = "light-i9", ExternalKey = "TL-I9", Type = AssetType.TrafficLight, Code = "I9" });
            Send(host, RequestType.Add, new Asset { Uid = "device-i9", ExternalKey = "DEV-I9", Type = AssetType.Device, Code = "I9" });

            // Removing the Infra asset is expected to remove the traffic light with its Code and
            // to keep the device.
            Send(host, RequestType.Remove, new Asset { Uid = NewUid, Type = AssetType.Infra, Code = "I9" });

            Assert.Null(host.Get<IAssetAgent>().Select("light-i9"));
            Assert.NotNull(host.Get<IAssetAgent>().Select("device-i9"));
            Assert.False(host.Get<IStatusMap>().Asset.Exists("light-i9"));
        }

        [Fact]
        public async Task RefusedAndFailedRequests()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            // Collects the messages published on AssetResponseTopic; cleared below so the second
            // part sees only its own response.
            var responses = host.Listen("AssetResponseTopic");

            // Refused by validation: nothing stored, a ClientError response each.
            Send(host, RequestType.Add, new Asset { Uid = NewUid, ExternalKey = "CTRL-12", Type = AssetType.Bom });
            // The Update names NewUid, which is not stored, so it is refused as well.
            Send(host, RequestType.Update, new Asset { Uid = NewUid, ExternalKey = "NEW-1" });
            Assert.Null(host.Get<IAssetAgent>().Select(NewUid));
            // Responses are compared as (Uid, Status) pairs, where Uid holds the request type's
            // name set by Send.
            Assert.Equal(new[] { ("Add", ResponseStatusType.ClientError), ("Update", ResponseStatusType.ClientError) }, responses.Cast<Response>().Select(e => (e.Uid, e.Status)));
            responses.Clear();

            // Failed in the asset agent: the asset is in the status map only.
            host.Get<IStatusMap>().Asset.Set(new Asset { Uid = NewUid, ExternalKey = "MAP-ONLY", Type = AssetType.Bom });
            Send(host, RequestType.Update, new Asset { Uid = NewUid, ExternalKey = "MAP-ONLY" });
            // Exactly one response is expected for this Update, with ClientError and the request's
            // Uid.
            var response = Assert.IsType<Response>(Assert.Single(responses));
            Assert.Equal(ResponseStatusType.ClientError, response.Status);
            Assert.Equal("Update", response.Uid);
        }

        [Fact]
        public async Task AssetRequestEndpointReturnsStoredAsset()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            // Anonymous body with an empty uid, the type as a string and a parameter whose value
            // is the JSON number 2.
            var body = new { uid = "", externalKey = "NEW-2", type = "Bom", parameters = new[] { new { key = "Lanes", value = 2 } } };

            var asset = await Read<Asset>(host.Http.PostAsJsonAsync("api/AssetRequest?request=Add", body));

            // The uid sent is empty, yet the answer carries one, and it must already be lower
            // case.
            Assert.Equal(asset.Uid.ToLower(), asset.Uid);
            // The number 2 sent as JSON must come back with the text "2".
            Assert.Equal("2", asset.Parameters.Single().Value.ToString());
            Assert.Equal("NEW-2", host.Get<IAssetAgent>().Select(asset.Uid).ExternalKey);
        }

        [Fact]
        public async Task AssetRequestDisableAppliesToTrafficLights()
        {
            await using var host = await Start(ServiceHost.NewFolder());

            // Posting value true disables the controller and its traffic lights in both stores;
            // value false must then clear every Disabled flag again.
            Assert.True(await Read<bool>(host.Http.PostAsJsonAsync("api/AssetRequest/Disable", new { assetGuid = Controller, value = true })));
            Assert.True(Disabled(host, Controller) && Disabled(host, Light) && Disabled(host, OtherLight));

            Assert.True(await Read<bool>(host.Http.PostAsJsonAsync("api/AssetRequest/Disable", new { assetGuid = Controller, value = false })));
            // The cast chooses the Select overload that takes a list of asset types, not the one
            // that takes a uid.
            Assert.False(host.Get<IStatusMap>().Asset.GetAll().Any(e => e.Disabled) || host.Get<IAssetAgent>().Select((List<AssetType>)null).Any(e => e.Disabled));
        }

        [Fact]
        public async Task DatabaseEndpoints()
        {
            await using var host = await Start(ServiceHost.NewFolder());
            var asset = new Asset { Uid = NewUid, ExternalKey = "NEW-3", Type = AssetType.Bom };

            // Each Database endpoint answers with the asset it stored, changed or removed.
            Assert.Equal(NewUid, (await Read<Asset>(host.Http.PostAsJsonAsync("api/Database/Insert", asset))).Uid);
            asset.Description = "Updated";
            Assert.Equal("Updated", (await Read<Asset>(host.Http.PostAsJsonAsync("api/Database/Update", asset))).Description);
            Assert.Equal("NEW-3", (await Read<Asset>(host.Http.GetAsync("api/Database/" + NewUid))).ExternalKey);

            Assert.True((await Read<Asset>(host.Http.PostAsync($"api/Database/Disable/{NewUid}?value=true", null))).Disabled);
            Assert.True(host.Get<IAssetAgent>().Select(NewUid).Disabled);

            Assert.Equal(NewUid, (await Read<Asset>(host.Http.DeleteAsync("api/Database/" + NewUid))).Uid);
            // After the delete, a lookup of the removed uid is expected to answer 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, (await host.Http.GetAsync("api/Database/" + NewUid)).StatusCode);
        }

        [Fact]
        public async Task StatusMapEndpoints()
        {
            await using var host = await Start(ServiceHost.NewFolder());

            Assert.True(await Read<bool>(host.Http.PostAsJsonAsync("api/StatusMap", new Asset { Uid = NewUid, ExternalKey = "NEW-4" })));
            // Reading with the upper-cased uid checks that status map keys ignore case.
            Assert.Equal("NEW-4", (await Read<Asset>(host.Http.GetAsync("api/StatusMap/" + NewUid.ToUpper()))).ExternalKey);
            // The first delete answers true and the second false, since the asset is already gone.
            Assert.True(await Read<bool>(host.Http.DeleteAsync("api/StatusMap?guid=" + NewUid)));
            Assert.False(await Read<bool>(host.Http.DeleteAsync("api/StatusMap?guid=" + NewUid)));
        }

        [Fact]
        public async Task MessageBrokerEndpointReachesCoreService()
        {
            await using var host = await Start(ServiceHost.NewFolder());

            // The MessageBroker endpoint takes the request type from the query and the asset from
            // the body; the checks then look for the asset in both stores.
            Assert.True(await Read<bool>(host.Http.PostAsJsonAsync("api/MessageBroker?type=Add", new Asset { Uid = NewUid, ExternalKey = "NEW-5", Type = AssetType.Bom })));

            Assert.NotNull(host.Get<IAssetAgent>().Select(NewUid));
            Assert.NotNull(host.Get<IStatusMap>().Asset.Get(NewUid));
        }

        [Fact]
        public void RequestShapeRules()
        {
            // The two-argument IsValid checks the request's shape alone; a null asset fails at
            // once with a single message.
            Assert.False(RequestType.Add.IsValid(null, out var message));
            Assert.Equal("Asset can't be null", message);

            // The messages of every fault are gathered into one: a null parameter, a blank key and
            // a missing Id and Uid all appear.
            Assert.False(RequestType.Update.IsValid(new Asset { Parameters = new List<AssetParameter> { null, new AssetParameter { Key = " " } } }, out message));
            Assert.Contains("Parameter [0] can't be null", message);
            Assert.Contains("Parameter [1] key can't be null", message);
            Assert.Contains("Id or Uid can't be null", message);

            // Remove needs only an Id or a Uid, Add accepts an empty asset, and Unknown is refused
            // whatever the asset.
            Assert.True(RequestType.Remove.IsValid(new Asset { Id = 5 }, out _));
            Assert.True(RequestType.Add.IsValid(new Asset(), out _));
            Assert.False(RequestType.Unknown.IsValid(new Asset(), out message));
            Assert.Contains("Invalid Request Unknown", message);
        }

        [Fact]
        public void RequestStoreRules()
        {
            var stored = new Asset { Uid = "a", ExternalKey = "A", Type = AssetType.Bom };
            var other = new Asset { Uid = "b", ExternalKey = "B", Type = AssetType.Bom };
            // Gives null when the request passes, else the refusal message; byId and byKey are the
            // stored assets matching the request by id and by ExternalKey, passed to IsValid in
            // that order.
            string Refusal(RequestType type, Asset request, Asset byId, Asset byKey) => type.IsValid(request, byId, byKey, out var message) ? null : message;

            // Add is refused when an asset with its id exists, and when its ExternalKey belongs to
            // another asset.
            Assert.Equal("Tries to Add Asset that exist", Refusal(RequestType.Add, stored, stored, null));
            Assert.StartsWith("Unique index ExternalKey duplicate key. B is used by b", Refusal(RequestType.Add, new Asset { ExternalKey = "B" }, null, other));
            // Update and Remove are refused when nothing is stored with the id.
            Assert.Equal("Tries to Update Asset that don't exist", Refusal(RequestType.Update, stored, null, null));
            Assert.Equal("Tries to Remove Asset that don't exist", Refusal(RequestType.Remove, stored, null, null));
            // An Update that moves asset a onto the ExternalKey of b, or that changes its Type, is
            // refused; one keeping its own key passes.
            Assert.StartsWith("Unique index ExternalKey duplicate key for a", Refusal(RequestType.Update, new Asset { Uid = "a", ExternalKey = "B" }, stored, other));
            Assert.StartsWith("Change Asset type", Refusal(RequestType.Update, new Asset { Uid = "a", Type = AssetType.Controller }, stored, stored));
            Assert.Null(Refusal(RequestType.Update, new Asset { Uid = "a", ExternalKey = "A" }, stored, stored));
        }
    }
}
