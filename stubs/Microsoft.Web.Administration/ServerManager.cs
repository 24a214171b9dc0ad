// Stand-in de Microsoft.Web.Administration, la API de configuración de IIS (no servida por el registro
// de paquetes aquí, y aquí no corre IIS). Cada ServerManager lee los sitios y los application pools de un
// archivo XML indicado por la variable de entorno TORVODEX_IIS_CONFIG (por defecto torvodex-iis.xml en
// la carpeta temporal); CommitChanges los escribe. State, Start() y Stop() solo cambian el objeto.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopped }
    public enum ManagedPipelineMode { Integrated, Classic }
    public enum StartMode { OnDemand, AlwaysRunning }
    public enum ProcessModelIdentityType { ApplicationPoolIdentity, LocalSystem }

    public sealed class ServerManager : IDisposable
    {
        /// <summary>
        /// Unlike the real ServerManager, which works on the IIS configuration, this stub loads its
        /// sites and pools from a standalone XML file at this path and saves them back there; with
        /// no file, both collections start empty.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("TORVODEX_IIS_CONFIG")
            ?? Path.Combine(Path.GetTempPath(), "torvodex-iis.xml");

        public SiteCollection Sites { get; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public ServerManager()
        {
            if (!File.Exists(_path)) return;
            var root = XDocument.Load(_path).Root!;
            foreach (var p in root.Elements("applicationPools").Elements("add"))
            {
                var pool = ApplicationPools.Add((string)p.Attribute("name"));
                pool.ManagedRuntimeVersion = (string)p.Attribute("managedRuntimeVersion") ?? "";
                pool.ManagedPipelineMode = Enum.Parse<ManagedPipelineMode>((string)p.Attribute("managedPipelineMode"));
                pool.AutoStart = (bool)p.Attribute("autoStart");
                pool.StartMode = Enum.Parse<StartMode>((string)p.Attribute("startMode"));
                var pm = p.Element("processModel")!;
                pool.ProcessModel.IdentityType = Enum.Parse<ProcessModelIdentityType>((string)pm.Attribute("identityType"));
                pool.ProcessModel.IdleTimeout = (TimeSpan)pm.Attribute("idleTimeout");
                pool.ProcessModel.LoadUserProfile = (bool)pm.Attribute("loadUserProfile");
                var restart = p.Element("periodicRestart")!;
                pool.Recycling.PeriodicRestart.Time = (TimeSpan)restart.Attribute("time");
                foreach (var s in restart.Elements("schedule"))
                    pool.Recycling.PeriodicRestart.Schedule.Add((TimeSpan)s.Attribute("value"));
            }
            foreach (var s in root.Elements("sites").Elements("site"))
            {
                var site = new Site((string)s.Attribute("name")) { ServerAutoStart = (bool)s.Attribute("serverAutoStart") };
                foreach (var b in s.Elements("binding"))
                    site.Bindings.Add(new Binding((string)b.Attribute("protocol"), (string)b.Attribute("bindingInformation")));
                foreach (var a in s.Elements("application"))
                {
                    var app = site.Applications.Add((string)a.Attribute("path"), (string)a.Attribute("physicalPath"));
                    app.ApplicationPoolName = (string)a.Attribute("applicationPool");
                }
                Sites.Items.Add(site);
            }
        }

        /// <summary>
        /// Rewrites the whole file from memory, keeping only what the constructor reads back, and
        /// for each application only the physical path of its "/" virtual directory.
        /// </summary>
        public void CommitChanges()
        {
            var root = new XElement("configuration",
                new XElement("applicationPools", ApplicationPools.Select(p => new XElement("add",
                    new XAttribute("name", p.Name),
                    new XAttribute("managedRuntimeVersion", p.ManagedRuntimeVersion ?? ""),
                    new XAttribute("managedPipelineMode", p.ManagedPipelineMode),
                    new XAttribute("autoStart", p.AutoStart),
                    new XAttribute("startMode", p.StartMode),
                    new XElement("processModel",
                        new XAttribute("identityType", p.ProcessModel.IdentityType),
                        new XAttribute("idleTimeout", p.ProcessModel.IdleTimeout),
                        new XAttribute("loadUserProfile", p.ProcessModel.LoadUserProfile)),
                    new XElement("periodicRestart",
                        new XAttribute("time", p.Recycling.PeriodicRestart.Time),
                        p.Recycling.PeriodicRestart.Schedule.Select(t => new XElement("schedule", new XAttribute("value", t))))))),
                new XElement("sites", Sites.Select(s => new XElement("site",
                    new XAttribute("name", s.Name),
                    new XAttribute("serverAutoStart", s.ServerAutoStart),
                    s.Bindings.Select(b => new XElement("binding",
                        new XAttribute("protocol", b.Protocol),
                        new XAttribute("bindingInformation", b.BindingInformation))),
                    s.Applications.Select(a => new XElement("application",
                        new XAttribute("path", a.Path),
                        new XAttribute("applicationPool", a.ApplicationPoolName ?? ""),
                        new XAttribute("physicalPath", a.VirtualDirectories["/"]?.PhysicalPath ?? "")))))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            root.Save(_path);
        }

        public void Dispose() { }
    }

    public abstract class NamedCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SiteCollection : NamedCollection<Site>
    {
        public Site this[string name] => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Site Add(string name, string protocol, string bindingInformation, string physicalPath)
        {
            var site = new Site(name);
            site.Bindings.Add(new Binding(protocol, bindingInformation));
            site.Applications.Add("/", physicalPath);
            Items.Add(site);
            return site;
        }
    }

    public sealed class Site
    {
        internal Site(string name) => Name = name;

        public string Name { get; }
        public List<Binding> Bindings { get; } = new List<Binding>();
        public ApplicationCollection Applications { get; } = new ApplicationCollection();
        public bool ServerAutoStart { get; set; }
        /// <summary>
        /// State starts as Stopped, and Start only sets it and returns Started; the real Site.Start
        /// asks IIS to start the site.
        /// </summary>
        public ObjectState State { get; private set; } = ObjectState.Stopped;
        public ObjectState Start() => State = ObjectState.Started;
    }

    public sealed class Binding
    {
        internal Binding(string protocol, string bindingInformation)
        {
            Protocol = protocol;
            BindingInformation = bindingInformation;
        }

        public string Protocol { get; }
        public string BindingInformation { get; }
    }

    public sealed class ApplicationCollection : NamedCollection<Application>
    {
        public Application this[string path] => Items.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));

        public Application Add(string path, string physicalPath)
        {
            var app = new Application(path);
            app.VirtualDirectories.Items.Add(new VirtualDirectory("/") { PhysicalPath = physicalPath });
            Items.Add(app);
            return app;
        }
    }

    public sealed class Application
    {
        internal Application(string path) => Path = path;

        public string Path { get; }
        public string ApplicationPoolName { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; } = new VirtualDirectoryCollection();
    }

    public sealed class VirtualDirectoryCollection : NamedCollection<VirtualDirectory>
    {
        public VirtualDirectory this[string path] => Items.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class VirtualDirectory
    {
        internal VirtualDirectory(string path) => Path = path;

        public string Path { get; }
        public string PhysicalPath { get; set; }
    }

    /// <summary>
    /// Unlike the real ApplicationPoolCollection, this one has no lookup by name, so callers must
    /// search the enumeration.
    /// </summary>
    public sealed class ApplicationPoolCollection : NamedCollection<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool(name);
            Items.Add(pool);
            return pool;
        }

        public void Remove(ApplicationPool pool) => Items.Remove(pool);
    }

    public sealed class ApplicationPool
    {
        internal ApplicationPool(string name) => Name = name;

        public string Name { get; }
        public string ManagedRuntimeVersion { get; set; }
        public ManagedPipelineMode ManagedPipelineMode { get; set; }
        public bool AutoStart { get; set; }
        public StartMode StartMode { get; set; }
        public ProcessModel ProcessModel { get; } = new ProcessModel();
        public Recycling Recycling { get; } = new Recycling();
        /// <summary>
        /// Pools start as Started, and Stop only sets State and returns nothing; the real
        /// ApplicationPool.Stop asks IIS to stop the pool and returns an ObjectState.
        /// </summary>
        public ObjectState State { get; private set; } = ObjectState.Started;
        public void Stop() => State = ObjectState.Stopped;
    }

    public sealed class ProcessModel
    {
        public TimeSpan IdleTimeout { get; set; }
        public ProcessModelIdentityType IdentityType { get; set; }
        public bool LoadUserProfile { get; set; }
    }

    public sealed class Recycling
    {
        public PeriodicRestart PeriodicRestart { get; } = new PeriodicRestart();
    }

    public sealed class PeriodicRestart
    {
        public TimeSpan Time { get; set; }
        public List<TimeSpan> Schedule { get; } = new List<TimeSpan>();
    }
}
