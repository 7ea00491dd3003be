/*
 * Holds a package's settings: the target site, the local source folder, the scripts to inject as
 * custom actions and the features to switch. It reads and writes them as XML or JSON. Load picks
 * the reader by extension: a path ending in .json, in any letter case, goes to Json.NET, and any
 * other path goes to XmlSerializer, so an XML file must not be given a .json name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SP.Fenvevan.Core.Models
{
    public class PackageConfiguration
    {
        public string Name { get; set; }
        public PackageConfigurationTargetSite TargetSite { get; set; }
        public string SourceRootPath { get; set; }
        /// <summary>
        /// The lists start empty, so a file that leaves them out yields empty lists rather than
        /// null.
        /// </summary>
        public List<PackageConfigurationInjectionElement> Injection { get; set; } = new List<PackageConfigurationInjectionElement>();
        public List<PackageConfigurationFeature> Features { get; set; } = new List<PackageConfigurationFeature>();

        public static PackageConfiguration Load(string path)
        {
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return JsonConvert.DeserializeObject<PackageConfiguration>(File.ReadAllText(path));
            using (var reader = File.OpenText(path))
                return (PackageConfiguration)new XmlSerializer(typeof(PackageConfiguration)).Deserialize(reader);
        }

        public void SaveXML(string filename)
        {
            using (var writer = File.CreateText(filename))
                new XmlSerializer(typeof(PackageConfiguration)).Serialize(writer, this);
        }

        public void SaveJSON(string filename) => File.WriteAllText(filename, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    public class PackageConfigurationTargetSite
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    public class PackageConfigurationInjectionElement
    {
        public bool SiteCollection { get; set; }
        public List<PackageConfiguationInjectionScript> Scripts { get; set; } = new List<PackageConfiguationInjectionScript>();
    }

    public class PackageConfiguationInjectionScript
    {
        public string Name { get; set; }
        /// <summary>
        /// Compared with an existing action's Sequence, so changing it alone makes PackageManager
        /// replace the action.
        /// </summary>
        public int Sequence { get; set; }
    }

    public class PackageConfigurationFeature
    {
        public Guid Id { get; set; }
        public bool Enable { get; set; }
        public bool SiteCollection { get; set; }
    }
}
