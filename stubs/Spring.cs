// Stand-in for Spring.NET (not served by NuGet): the application context that the WSE module
// and its host use. Objects are defined in the running program's config file:
//   <configSections><section name="spring" type="System.Configuration.IgnoreSectionHandler"/></configSections>
//   <spring><objects><object id="..." type="Type, Assembly"/></objects></spring>
// Each object is a singleton made on its first request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Spring.Objects.Events;
using Spring.Objects.Factory;

namespace Spring.Objects.Events
{
    [Serializable]
    public class ApplicationEventArgs : EventArgs
    {
    }
}

namespace Spring.Objects.Factory
{
    [Serializable]
    public class NoSuchObjectDefinitionException : Exception
    {
        public NoSuchObjectDefinitionException(string sName) : base("no object named '" + sName + "' is defined") { }
    }

    [Serializable]
    public class ObjectCreationException : Exception
    {
        public ObjectCreationException(string sName, Exception inner) : base("object '" + sName + "' could not be created", inner) { }
    }
}

namespace Spring.Context
{
    /// <summary>
    /// Only four members here; Spring.NET's IApplicationContext has many more, inherited from its
    /// object factory, message source and other interfaces.
    /// </summary>
    public interface IApplicationContext
    {
        object GetObject(string name);
        T GetObject<T>(string name) where T : class;
        void Subscribe(object subscriber);
        void PublishEvent(object sender, ApplicationEventArgs e);
    }

    public interface IApplicationContextAware
    {
        IApplicationContext ApplicationContext { set; }
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly object m_oSyncRoot = new object();
        private static IApplicationContext m_iac;

        /// <summary>
        /// One context per AppDomain, built from the domain's config file.
        /// </summary>
        public static IApplicationContext GetContext()
        {
            lock (m_oSyncRoot)
            {
                if (m_iac == null)
                {
                    m_iac = new ConfigFileApplicationContext(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                }
                return m_iac;
            }
        }
    }

    public class ConfigFileApplicationContext : IApplicationContext
    {
        private readonly Dictionary<string, string> m_mapTypeNames = new Dictionary<string, string>();
        private readonly Dictionary<string, object> m_mapObjects = new Dictionary<string, object>();
        private readonly List<object> m_lstSubscribers = new List<object>();

        public ConfigFileApplicationContext(string sConfigFile)
        {
            if (string.IsNullOrEmpty(sConfigFile) || !File.Exists(sConfigFile)) return;

            var doc = new XmlDocument();
            doc.Load(sConfigFile);
            foreach (XmlElement xe in doc.SelectNodes("/configuration/spring/objects/object"))
            {
                m_mapTypeNames[xe.GetAttribute("id")] = xe.GetAttribute("type");
            }
        }

        public object GetObject(string name)
        {
            lock (m_mapObjects)
            {
                object o;
                if (m_mapObjects.TryGetValue(name, out o)) return o;

                string sType;
                if (name == null || !m_mapTypeNames.TryGetValue(name, out sType)) throw new NoSuchObjectDefinitionException(name);
                try
                {
                    o = Activator.CreateInstance(Type.GetType(sType, true));
                }
                catch (Exception ex)
                {
                    throw new ObjectCreationException(name, ex is TargetInvocationException ? ex.InnerException : ex);
                }

                var aware = o as IApplicationContextAware;
                if (aware != null) aware.ApplicationContext = this;
                m_mapObjects[name] = o;
                return o;
            }
        }

        public T GetObject<T>(string name) where T : class
        {
            return GetObject(name) as T;
        }

        public void Subscribe(object subscriber)
        {
            lock (m_lstSubscribers) m_lstSubscribers.Add(subscriber);
        }

        /// <summary>
        /// Calls every public method of each subscriber that takes (object, ApplicationEventArgs).
        /// </summary>
        public void PublishEvent(object sender, ApplicationEventArgs e)
        {
            object[] aoSubscribers;
            lock (m_lstSubscribers) aoSubscribers = m_lstSubscribers.ToArray();

            foreach (object subscriber in aoSubscribers)
            {
                foreach (MethodInfo mi in subscriber.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] api = mi.GetParameters();
                    if (api.Length == 2 && api[0].ParameterType == typeof(object) &&
                        api[1].ParameterType.IsAssignableFrom(e.GetType()))
                    {
                        mi.Invoke(subscriber, new object[] { sender, e });
                    }
                }
            }
        }
    }
}
