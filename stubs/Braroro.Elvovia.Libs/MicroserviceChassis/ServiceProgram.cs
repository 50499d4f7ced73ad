// Stands in for the maker's library Braroro.Elvovia.TC.Libs.MicroserviceChassis, over ASP.NET Core.
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.AssetAssociation;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataLayer.Requests;
using Braroro.Elvovia.TC.Libs.DataLayer.Topology;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        public static async Task Main(DependencyFactoryBase factory, string[] args = null) => await Build(factory, args).RunAsync();

        /// <summary>
        /// Builds the web host of a service: its registrations, its host controllers, its settings
        /// from the program's own folder and from the arguments.
        /// </summary>
        public static WebApplication Build(DependencyFactoryBase factory, string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            factory.UseMicroserviceDefaults();
            foreach (var service in factory.Services)
            {
                builder.Services.Add(service);
            }

            builder.Services.AddCors(options => options.AddPolicy("allowAny", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            builder.Services.AddControllers()
                .ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new HostControllerFeatureProvider(factory.HostControllers)))
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();
            return app;
        }

        /// <summary>
        /// Registers the framework's singletons that are not registered yet.
        /// </summary>
        public static void UseMicroserviceDefaults(this DependencyFactoryBase factory)
        {
            var services = factory.Services;
            services.TryAddSingleton<IJsonSerializer, TextJsonSerializer>();
            services.TryAddSingleton<IMessageBroker, MessageBroker>();
            services.TryAddSingleton<IStatusMap, JsonStatusMap>();
            services.TryAddSingleton<IAssetAgent, AssetAgent>();
            services.TryAddSingleton<ITopologyAgent, TopologyAgent>();
            services.TryAddSingleton<IAssetAssociationAgent, AssetAssociationAgent>();
            services.TryAddSingleton<ILockAgent, LockAgent>();
            services.TryAddSingleton<INotificationAgent, NotificationAgent>();
            services.TryAddSingleton<IRequestsAgent, RequestsAgent>();
            services.TryAddSingleton<IDependencyResolver, DependencyResolver>();
        }
    }
}
