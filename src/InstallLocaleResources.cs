using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// The install locale resources.
    /// </summary>
    public class InstallLocaleResources
    {
        /// <summary>
        /// Defines the Logging.
        /// </summary>
        private readonly bool Logging;

        /// <summary>
        /// Defines the Logger.
        /// </summary>
        private readonly ZENDATRALogger Logger;

        /// <summary>
        /// Defines the _Resources_Folder.
        /// </summary>
        private readonly string _Resources_Folder;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallLocaleResources"/> class.
        /// </summary>
        /// <param name="resourcesFolder">The folder under ~/Plugins/ that holds the locale XML files</param>
        /// <param name="unliquePropertiesNames">The unliquePropertiesNames<see cref="bool"/></param>
        public InstallLocaleResources(
            string resourcesFolder,
            bool unliquePropertiesNames)
        {
            // Reads the store-wide settings once; showDebugInfo decides for this instance's
            // lifetime whether anything is logged.
            Logging = EngineContext.Current.Resolve<Nop.Services.Configuration.ISettingService>().LoadSetting<PayPalPlusPaymentSettings>().showDebugInfo;
            Logger = new ZENDATRALogger(Logging);
            // The folder is relative to the plugins root, e.g. "X/Resources" becomes
            // "~/Plugins/X/Resources".
            _Resources_Folder = "~/Plugins/" + resourcesFolder;
        }

        /// <summary>
        /// The Log Message
        /// </summary>
        /// <param name="message">The message<see cref="string"/></param>
        public void LogMessage(
            string message)
        {
            if (Logging)
                Logger.LogMessage(message);
        }

        /// <summary>
        /// The Add Locales
        /// </summary>
        /// <param name="localizationService">The localizationService<see cref="ILocalizationService"/></param>
        /// <param name="languageService">The languageService<see cref="ILanguageService"/></param>
        /// <param name="resourceName">The resourceName<see cref="string"/></param>
        /// <param name="resourceValue">The resourceValue<see cref="string"/></param>
        /// <param name="isTransient">The isTransient<see cref="bool"/></param>
        private void AddLocales(
            ILocalizationService localizationService,
            ILanguageService languageService,
            string resourceName,
            string resourceValue,
            bool isTransient = true)
        {
            if (localizationService == null)
                throw new ArgumentNullException("localizationService");

            if (languageService == null)
                throw new ArgumentNullException("languageService");

            if (String.IsNullOrWhiteSpace(resourceName))
                return;

            if (String.IsNullOrWhiteSpace(resourceValue))
                return;

            // A resource is written for every language, including hidden ones, so a newly added
            // language also gets the texts.
            foreach (var language in languageService.GetAllLanguages(true, 0, true))
            {
                var lsr = localizationService.GetLocaleStringResourceByName(resourceName, language.Id, false);

                if (lsr == null)
                {
                    lsr = new LocaleStringResource
                    {
                        LanguageId = language.Id,
                        ResourceName = resourceName,
                        ResourceValue = resourceValue
                    };

                    localizationService.InsertLocaleStringResource(lsr);
                }
                else if (isTransient)
                {
                    lsr.ResourceValue = resourceValue;

                    localizationService.UpdateLocaleStringResource(lsr);
                }
            }
        }

        /// <summary>
        /// The Insert Locales
        /// </summary>
        /// <param name="isTransient">The isTransient<see cref="bool"/></param>
        private void InsertLocales(
            bool isTransient = true)
        {
            ILanguageService languageService = EngineContext.Current.Resolve<ILanguageService>();

            ILocalizationService localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            if (localizationService == null)
                throw new ArgumentNullException("localizationService");

            if (languageService == null)
                throw new ArgumentNullException("languageService");

            // Only *.xml files directly in the folder are read; each file is logged as one block
            // after it is processed.
            foreach (string path in Directory.EnumerateFiles(EngineContext.Current.Resolve<INopFileProvider>().MapPath(_Resources_Folder), "*.xml", SearchOption.TopDirectoryOnly))
            {
                StringBuilder LogToMatch = new StringBuilder();

                LogToMatch.AppendLine("Loacles XML Document File Path: " + path);

                string key = "";
                string value = "";

                using (XmlTextReader xmlTextReader = new XmlTextReader(path))
                {
                    // Without a resolver, DTDs and external entities are never fetched while
                    // reading.
                    xmlTextReader.XmlResolver = null;

                    while (xmlTextReader.Read())
                    {
                        switch (xmlTextReader.NodeType)
                        {
                            // A LocaleResource element sets the key. Nested elements such as Value
                            // leave it unchanged, so their text still pairs with it.
                            case XmlNodeType.Element:
                                if (xmlTextReader.Name == "LocaleResource")
                                {
                                    string name = xmlTextReader.GetAttribute("Name");
                                    if (!String.IsNullOrWhiteSpace(name))
                                    {
                                        key = name.Trim();
                                    }
                                }
                                break;

                            // After the first non-blank text, the key is cleared. Further text
                            // before the next LocaleResource reaches AddLocales with an empty name
                            // and is dropped. Example: <LocaleResource Name=" A.B "><Value> Hi
                            // </Value> stores "A.B" = "Hi".
                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                if (!String.IsNullOrWhiteSpace(xmlTextReader.Value))
                                {
                                    value = xmlTextReader.Value.Trim();
                                    AddLocales(localizationService, languageService, key, value, isTransient);
                                    LogToMatch.AppendLine(String.Format("Locale Name: {0} | Local Value: {1}", key, value));
                                }
                                key = "";
                                value = "";
                                break;

                            // Any closing tag also clears the key, so text after </Value> is never
                            // paired with the previous name.
                            case XmlNodeType.EndElement:
                                key = "";
                                value = "";
                                break;
                        }
                    }
                }

                LogMessage(LogToMatch.ToString());
            }
        }

        /// <summary>
        /// The Install
        /// </summary>
        public void Install()
        {
            // Install overwrites existing texts with the file values; Update only fills gaps.
            InsertLocales();
        }

        /// <summary>
        /// The Update
        /// </summary>
        public void Update()
        {
            InsertLocales(false);
        }

        /// <summary>
        /// The UnInstall
        /// </summary>
        /// <param name="languageResourceMask">The languageResourceMask<see cref="string"/></param>
        public void UnInstall(
            string languageResourceMask)
        {
            var logToMatch = new StringBuilder();

            logToMatch.AppendLine("Deleting locale string resources which contain in their resource names: " + languageResourceMask);

            // An empty mask deletes nothing and writes no log.
            if (string.IsNullOrWhiteSpace(languageResourceMask))
                return;

            IRepository<LocaleStringResource> localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();

            // Matches the mask anywhere in the name, not only as a prefix. A short mask can
            // therefore remove resources outside this plugin.
            var localeStringResources =
                from l in localeStringResourceRepository.Table
                where (l.ResourceName.Contains(languageResourceMask))
                select l;

            foreach (var item in localeStringResources.ToList())
            {
                logToMatch.AppendLine("Resource string {'" + item.ResourceName
                                      + "'} has been deleted. Value: " + item.ResourceValue);

                localeStringResourceRepository.Delete(item);
            }

            logToMatch.AppendLine("Locale string resources have been deleted.");

            LogMessage(logToMatch.ToString());
        }

        /// <summary>
        /// A locale string resource read from an XML node, with its child resources.
        /// </summary>
        private class LocaleStringResourceParent : LocaleStringResource
        {
            /// <summary>
            /// Defines the _nameSpace.
            /// </summary>
            private string _nameSpace;

            /// <summary>
            /// Defines the ChildLocaleStringResources.
            /// </summary>
            public IList<LocaleStringResourceParent> ChildLocaleStringResources;

            /// <summary>
            /// Defines the _isPersistable.
            /// </summary>
            private bool _isPersistable;

            /// <summary>
            /// Initializes a new instance of the <see cref="LocaleStringResourceParent"/> class.
            /// </summary>
            /// <param name="localStringResource">The localStringResource<see cref="XmlNode"/></param>
            /// <param name="nameSpace">The nameSpace<see cref="string"/></param>
            public LocaleStringResourceParent(XmlNode localStringResource, string nameSpace = "")
            {
                // Builds the node and its whole subtree from XML. A missing or blank Name throws
                // NopException.
                ChildLocaleStringResources = new List<LocaleStringResourceParent>();
                NameSpace = nameSpace;

                var resNameAttribute = localStringResource.Attributes["Name"];
                var resValueNode = localStringResource.SelectSingleNode("Value");

                if (resNameAttribute == null)
                    throw new NopException("All language resources must have an attribute Name=\"Value\".");

                var resName = resNameAttribute.Value.Trim();

                if (string.IsNullOrEmpty(resName))
                    throw new NopException("All languages resource attributes 'Name' must have a value.");

                ResourceName = resName;

                // A node without a non-blank Value only gives its name to its children's namespace
                // and is not persistable.
                if (resValueNode == null || string.IsNullOrEmpty(resValueNode.InnerText.Trim()))
                {
                    IsPersistable = false;
                }
                else
                {
                    IsPersistable = true;
                    ResourceValue = resValueNode.InnerText.Trim();
                }

                // Children take this node's full name as their namespace, so names nest with dots
                // at every level.
                foreach (XmlNode childResource in localStringResource.SelectNodes("Children/LocaleResource"))
                {
                    ChildLocaleStringResources.Add(new LocaleStringResourceParent(childResource, NameWithNamespace));
                }
            }

            /// <summary>
            /// Gets or sets the NameSpace.
            /// </summary>
            public string NameSpace
            {
                get { return _nameSpace; }
                set { _nameSpace = value; }
            }

            /// <summary>
            /// Gets or sets a value indicating whether the resource has a value to store.
            /// </summary>
            public bool IsPersistable
            {
                get { return _isPersistable; }
                set { _isPersistable = value; }
            }

            /// <summary>
            /// Gets the resource name prefixed with its name space.
            /// </summary>
            public string NameWithNamespace
            {
                // Example: namespace "Plugins.Pay" with name "Title" gives "Plugins.Pay.Title";
                // with an empty namespace it gives just "Title".
                get
                {
                    var newNamespace = NameSpace;
                    if (!string.IsNullOrEmpty(newNamespace))
                    {
                        newNamespace += ".";
                    }
                    return newNamespace + ResourceName;
                }
            }
        }

        /// <summary>
        /// A comparer that uses a comparison delegate.
        /// </summary>
        /// <typeparam name="T">The compared type</typeparam>
        private class ComparisonComparer<T> : IComparer<T>, IComparer
        {
            /// <summary>
            /// Defines the _comparison.
            /// </summary>
            private readonly Comparison<T> _comparison;

            /// <summary>
            /// Initializes a new instance of the <see cref="ComparisonComparer{T}"/> class.
            /// </summary>
            /// <param name="comparison">The comparison<see cref="Comparison{T}"/></param>
            public ComparisonComparer(Comparison<T> comparison)
            {
                _comparison = comparison;
            }

            /// <summary>
            /// The Compare
            /// </summary>
            /// <param name="x">The x</param>
            /// <param name="y">The y</param>
            /// <returns>The comparison result</returns>
            public int Compare(T x, T y)
            {
                return _comparison(x, y);
            }

            /// <summary>
            /// The Compare
            /// </summary>
            /// <param name="o1">The o1<see cref="object"/></param>
            /// <param name="o2">The o2<see cref="object"/></param>
            /// <returns>The comparison result</returns>
            public int Compare(object o1, object o2)
            {
                return _comparison((T)o1, (T)o2);
            }
        }
    }
}
