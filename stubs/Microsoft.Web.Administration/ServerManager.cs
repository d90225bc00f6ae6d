// Stand-in for IIS's Microsoft.Web.Administration: the sites (name, path, port, state) live in one
// XML file, PRIDAREN_IIS_SITES or iis-sites.xml under the user's application-data folder. Changes
// reach the file only through CommitChanges.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public class Site
    {
        public string Name { get; internal set; }
        public string PhysicalPath { get; internal set; }
        public int Port { get; internal set; }
        public ObjectState State { get; internal set; }

        /// <summary>
        /// Start and Stop only set State on this object, and the change is saved only by
        /// CommitChanges, whereas in IIS they start or stop the running site at once.
        /// </summary>
        public ObjectState Start() { return State = ObjectState.Started; }
        public ObjectState Stop() { return State = ObjectState.Stopped; }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name] => Find(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public Site Add(string name, string physicalPath, int bindingPort)
        {
            if (this[name] != null)
                throw new InvalidOperationException($"Cannot add duplicate collection entry of type 'site' with unique key attribute 'name' set to '{name}'");
            var site = new Site { Name = name, PhysicalPath = physicalPath, Port = bindingPort, State = ObjectState.Started };
            Add(site);
            return site;
        }
    }

    public class ServerManager : IDisposable
    {
        private static string FilePath => Environment.GetEnvironmentVariable("PRIDAREN_IIS_SITES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iis-sites.xml");

        public SiteCollection Sites { get; } = new();

        public ServerManager()
        {
            if (!File.Exists(FilePath)) return;
            foreach (var e in XDocument.Load(FilePath).Root!.Elements("site"))
                Sites.Add(new Site
                {
                    Name = (string)e.Attribute("name"),
                    PhysicalPath = (string)e.Attribute("physicalPath"),
                    Port = (int)e.Attribute("port"),
                    State = Enum.Parse<ObjectState>((string)e.Attribute("state"))
                });
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            new XElement("sites", Sites.Select(s => new XElement("site",
                new XAttribute("name", s.Name), new XAttribute("physicalPath", s.PhysicalPath),
                new XAttribute("port", s.Port), new XAttribute("state", s.State)))).Save(FilePath);
        }

        public void Dispose() { }
    }
}
