/*
 * Registers this service's components with the dependency container when the factory initializes:
 * the asset manager config, the topology manager, CoreService as a hosted service, a status map
 * loader and four host controllers.
 */
using Microsoft.AspNetCore.Hosting;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.AssetManager;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.AssetManager.Config;
using Braroro.Elvovia.TC.Omnia.AssetManager.Controllers;
using Braroro.Elvovia.TC.Omnia.AssetManager.Logic;

namespace Braroro.Elvovia.TC.Omnia.AssetManager
{
    internal sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            RegisterConfig<IAssetManagerConfig, AssetManagerConfig>();

            RegisterType<ITopologyManager, TopologyManager>();

            // Singletons
            RegisterService<CoreService>();
            // One loader instance is shared by every consumer the container resolves, including
            // CoreService.
            RegisterTypeAsSingleton<IStatusMapLoader, StatusMapLoader>();

            // Controllers
            RegisterHostController<AssetRequestController>();
            RegisterHostController<DatabaseController>();
            RegisterHostController<StatusMapController>();
            RegisterHostController<MessageBrokerController>();
        }
    }
}
