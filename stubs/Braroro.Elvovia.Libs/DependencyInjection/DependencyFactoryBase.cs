// Stands in for the maker's library Braroro.Elvovia.Libs.DependencyInjection, over Microsoft.Extensions.DependencyInjection.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    /// <summary>
    /// Collects a service's registrations and the types of its web controllers.
    /// </summary>
    public abstract class DependencyFactoryBase
    {
        public IServiceCollection Services { get; } = new ServiceCollection();

        public List<Type> HostControllers { get; } = new List<Type>();

        protected abstract void OnInitialize();

        internal void Initialize() => OnInitialize();

        public void RegisterType<TI, T>() where TI : class where T : class, TI => Services.AddTransient<TI, T>();

        public void RegisterTypeAsSingleton<TI, T>() where TI : class where T : class, TI => Services.AddSingleton<TI, T>();

        /// <summary>
        /// Binds the section named by T's ConfigSection attribute and registers it as TI.
        /// </summary>
        public void RegisterConfig<TI, T>() where TI : class where T : class, TI, new()
        {
            var section = typeof(T).GetCustomAttribute<Braroro.Elvovia.TC.Libs.Abstractions.Config.ConfigSectionAttribute>().Name;
            Services.AddSingleton<TI>(provider => provider.GetRequiredService<IConfiguration>().GetSection(section).Get<T>() ?? new T());
        }

        /// <summary>
        /// Registers T once as a singleton that the host runs and that is resolved by its full name.
        /// </summary>
        public void RegisterService<T>() where T : class, Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting.IHostedService
        {
            Services.AddSingleton<T>();
            Services.AddKeyedSingleton<Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting.IHostedService>(typeof(T).FullName, (provider, _) => provider.GetRequiredService<T>());
            Services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(provider => provider.GetRequiredService<T>());
        }

        public void RegisterHostController<T>() => HostControllers.Add(typeof(T));
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase where T : DependencyFactoryBase<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() =>
        {
            var factory = new T();
            factory.Initialize();
            return factory;
        });

        public static T Instance => instance.Value;
    }

    public interface IDependencyResolver
    {
        T Resolve<T>(string name);
    }

    public class DependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider provider;

        public DependencyResolver(IServiceProvider provider)
        {
            this.provider = provider;
        }

        public T Resolve<T>(string name) => provider.GetRequiredKeyedService<T>(name);
    }
}
