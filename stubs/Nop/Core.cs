// Stand-in for nopCommerce's Nop.Core and Nop.Data: the types and members the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public static class NopVersion
    {
        public const string CurrentVersion = "4.10";
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email) =>
            !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public static string EnsureNumericOnly(string str) => new string((str ?? "").Where(char.IsDigit).ToArray());
    }

    public interface IWorkContext
    {
        Customer CurrentCustomer { get; }
        Language WorkingLanguage { get; }
    }

    public interface IStoreContext
    {
        Store CurrentStore { get; }
        int ActiveStoreScopeConfiguration { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetStoreHost(bool useSsl);
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class; the host resolves each one through ISettingService.LoadSetting.</summary>
    public interface ISettings { }

    public class NopConfig { }
}

namespace Nop.Core.Infrastructure
{
    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        string Combine(params string[] paths);
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
    }

    public static class EngineContext
    {
        public static IEngine Current { get; set; }
    }

    /// <summary>Answers Resolve from the request's scope, or from the root outside a request.</summary>
    public class NopEngine : IEngine
    {
        private readonly ILifetimeScope _root;
        public NopEngine(ILifetimeScope root) { _root = root; }

        public T Resolve<T>() where T : class
        {
            var requestServices = _root.Resolve<IHttpContextAccessor>().HttpContext?.RequestServices;
            return requestServices != null ? requestServices.GetRequiredService<T>() : _root.Resolve<T>();
        }
    }

    /// <summary>Maps "~/" to the folder the host runs from.</summary>
    public class NopFileProvider : INopFileProvider
    {
        public string MapPath(string path) =>
            Path.Combine(AppContext.BaseDirectory, (path ?? "").TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

        public string Combine(params string[] paths) => Path.Combine(paths);
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(ContainerBuilder builder, ITypeFinder typeFinder, Nop.Core.Configuration.NopConfig config);
        int Order { get; }
    }
}

namespace Nop.Core.Data
{
    /// <summary>
    /// Unlike nopCommerce's IRepository, this interface has no Insert, Update or GetById; only
    /// MemoryRepository offers Insert.
    /// </summary>
    public interface IRepository<T> where T : BaseEntity
    {
        IQueryable<T> Table { get; }
        void Delete(T entity);
    }

    /// <summary>An in-memory table.</summary>
    public class MemoryRepository<T> : IRepository<T> where T : BaseEntity
    {
        private readonly List<T> _rows = new List<T>();
        public IQueryable<T> Table { get { lock (_rows) return _rows.ToList().AsQueryable(); } }

        public void Insert(T entity)
        {
            lock (_rows)
            {
                entity.Id = _rows.Count == 0 ? 1 : _rows.Max(r => r.Id) + 1;
                _rows.Add(entity);
            }
        }

        public void Delete(T entity) { lock (_rows) _rows.Remove(entity); }
    }
}

namespace Nop.Core.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        void Install();
        void Uninstall();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        /// <summary>
        /// Install and Uninstall here only flip the in-memory Installed flag, unlike nopCommerce's
        /// BasePlugin, which also persists the plugin's installed state so that it survives a
        /// restart.
        /// </summary>
        public virtual void Install() { PluginDescriptor.Installed = true; }
        public virtual void Uninstall() { PluginDescriptor.Installed = false; }
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value) => session.SetString(key, JsonConvert.SerializeObject(value));

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
