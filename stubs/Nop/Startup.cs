// Stand-in for nopCommerce's start-up and plugin loading: the Autofac container, the plugin's
// IDependencyRegistrar and IRouteProvider, settings resolved per type, the plugin descriptor from
// plugin.json, the plugin assembly as an MVC application part, session, and Install() on first start.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Plugins;
using Nop.Services;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure
{
    public class PluginTypeFinder : ITypeFinder
    {
        private readonly Assembly[] _assemblies;
        public PluginTypeFinder(params Assembly[] assemblies) { _assemblies = assemblies; }

        public System.Collections.Generic.IEnumerable<Type> FindClassesOfType<T>() =>
            _assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
    }

    public static class NopStartup
    {
        /// <summary>Reads the plugin's descriptor from ~/Plugins/*/plugin.json (its FileName names the assembly).</summary>
        public static PluginDescriptor LoadDescriptor(Assembly pluginAssembly)
        {
            var folder = new NopFileProvider().MapPath("~/Plugins");
            return Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories)
                .Select(path => JsonConvert.DeserializeAnonymousType(File.ReadAllText(path), new { SystemName = "", FileName = "" }))
                .Where(d => d.FileName == Path.GetFileName(pluginAssembly.Location))
                .Select(d => new PluginDescriptor { SystemName = d.SystemName })
                .Single();
        }

        public static void AddNop(this WebApplicationBuilder builder, Assembly pluginAssembly)
        {
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddDistributedMemoryCache();
            builder.Services.AddSession();
            var mvc = builder.Services.AddMvc(options => options.EnableEndpointRouting = false);
            mvc.ConfigureApplicationPartManager(manager =>
            {
                if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == pluginAssembly))
                    foreach (var part in new ConsolidatedAssemblyApplicationPartFactory().GetApplicationParts(pluginAssembly))
                        manager.ApplicationParts.Add(part);
            });

            var descriptor = LoadDescriptor(pluginAssembly);
            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            builder.Host.ConfigureContainer<ContainerBuilder>((_, container) =>
            {
                container.RegisterGeneric(typeof(MemoryRepository<>)).SingleInstance();
                container.RegisterGeneric((c, types) => c.Resolve(typeof(MemoryRepository<>).MakeGenericType(types))).As(typeof(IRepository<>));
                container.RegisterInstance(new ConcurrentDictionary<string, object>());
                container.RegisterType<SettingService>().AsSelf().AsImplementedInterfaces().SingleInstance();
                container.RegisterType<Logger>().AsSelf().AsImplementedInterfaces().SingleInstance();
                container.RegisterType<NopFileProvider>().As<INopFileProvider>().SingleInstance();
                foreach (var type in new[] { typeof(WorkContext), typeof(StoreContext), typeof(WebHelper), typeof(PermissionService), typeof(LocalizationService),
                             typeof(EntityServices), typeof(CatalogServices), typeof(PaymentService), typeof(OrderTotalCalculationService), typeof(OrderService), typeof(OrderProcessingService) })
                    container.RegisterType(type).AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope();

                // The type finder scans only the settings assembly and the plugin assembly,
                // whereas nopCommerce scans every loaded application assembly for settings,
                // plugins and registrars.
                var typeFinder = new PluginTypeFinder(typeof(ISettings).Assembly, pluginAssembly);
                foreach (var settingsType in typeFinder.FindClassesOfType<ISettings>())
                    container.Register(c => c.Resolve<SettingService>().LoadSetting(settingsType, c.Resolve<Nop.Core.IStoreContext>().CurrentStore.Id))
                        .As(settingsType).InstancePerLifetimeScope();
                foreach (var pluginType in typeFinder.FindClassesOfType<IPlugin>())
                    container.RegisterType(pluginType).AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope()
                        .OnActivated(e => ((IPlugin)e.Instance).PluginDescriptor = descriptor);
                foreach (var registrar in typeFinder.FindClassesOfType<IDependencyRegistrar>().Select(t => (IDependencyRegistrar)Activator.CreateInstance(t)).OrderBy(r => r.Order))
                    registrar.Register(container, typeFinder, new NopConfig());
            });
        }

        /// <summary>Routes, session and the plugin's Install() on first start; call after seeding the store.</summary>
        public static void UseNop(this WebApplication app, Assembly pluginAssembly)
        {
            EngineContext.Current = new NopEngine(app.Services.GetAutofacRoot());
            app.UseSession();
            // the plugin reads request bodies synchronously, as the ASP.NET Core of nopCommerce 4.1 allowed
            app.Use((context, next) =>
            {
                var bodyControl = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>();
                if (bodyControl != null)
                    bodyControl.AllowSynchronousIO = true;
                return next();
            });
            app.UseMvc(routes =>
            {
                foreach (var provider in new PluginTypeFinder(pluginAssembly).FindClassesOfType<IRouteProvider>()
                             .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
                    provider.RegisterRoutes(routes);
                routes.MapRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
                routes.MapRoute("default", "{controller}/{action}/{id?}");
            });

            Directory.CreateDirectory(new NopFileProvider().MapPath("~/App_Data/"));
            using var scope = app.Services.GetAutofacRoot().BeginLifetimeScope();
            // The descriptor is rebuilt from plugin.json with Installed false on every start, and
            // one instance is shared by all plugin activations, so Install runs on each start of
            // the host. In nopCommerce, a plugin is installed only when an administrator installs
            // it.
            foreach (var plugin in scope.Resolve<System.Collections.Generic.IEnumerable<IPlugin>>().Where(p => !p.PluginDescriptor.Installed))
                plugin.Install();
        }
    }
}
