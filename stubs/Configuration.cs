// Stand-in for the platform's configuration and logging assemblies, which are not available here.
// Settings come from valrelio.config in the application's base folder; the log goes to standard error.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VALRELIO.Runtime.Config.Runtime;

namespace VALRELIO.Runtime.Config
{
    public static class VALRELIOConfigurationManager
    {
        /// <summary>
        /// A new section each call, which reads valrelio.config again.
        /// </summary>
        public static T GetSection<T>() where T : new()
        {
            return new T();
        }
    }
}

namespace VALRELIO.Runtime.Config.VALRELIOServices
{
    /// <summary>
    /// The &lt;valrelio&gt; root of valrelio.config in the application's base folder.
    /// </summary>
    public class SystemConfigSection
    {
        public SystemConfigSection()
        {
            XElement root = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valrelio.config")).Root;
            AppSettings = new KeyValueCollection(root.Element("appSettings"));
            ConnectionStrings = new KeyValueCollection(root.Element("connectionStrings"));
        }

        public KeyValueCollection AppSettings { get; private set; }

        /// <summary>
        /// Keyed by database name, such as "default"; each value is an Npgsql connection string.
        /// </summary>
        public KeyValueCollection ConnectionStrings { get; private set; }
    }
}

namespace VALRELIO.Runtime.Config.Runtime
{
    /// <summary>
    /// The &lt;add key="..." value="..." /&gt; entries of one element.
    /// </summary>
    public class KeyValueCollection : Collection<KeyValueElement>
    {
        public KeyValueCollection(XElement element)
        {
            foreach (XElement add in element.Elements("add"))
            {
                Add(new KeyValueElement { Key = (string)add.Attribute("key"), Value = (string)add.Attribute("value") });
            }
        }

        public bool Contains(string key)
        {
            return this.Any(e => e.Key == key);
        }

        public KeyValueElement this[string key]
        {
            get { return this.First(e => e.Key == key); }
        }
    }

    public class KeyValueElement
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}

namespace VALRELIO.Runtime.Common.Logging
{
    public interface IGTPLog
    {
        void Error(string message, Exception exception);
    }

    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger(Type type)
        {
            return new StandardErrorLog(type);
        }

        private class StandardErrorLog : IGTPLog
        {
            private readonly Type _type;

            public StandardErrorLog(Type type)
            {
                _type = type;
            }

            public void Error(string message, Exception exception)
            {
                Console.Error.WriteLine("ERROR {0}: {1}{2}{3}", _type.FullName, message, Environment.NewLine, exception);
            }
        }
    }
}
