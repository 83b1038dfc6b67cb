// Stand-in for the network configuration of the machine service framework (Zalrafen.Network):
// the machine's network settings file, which the framework reads to pick the interfaces and
// ports its servers use. The framework's servers are not rebuilt (see Network.cs); the settings
// are read from the file and kept, nothing else uses them.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalrafen.Network.Configuration
{
    /// <summary>
    /// The local ports of the machine service's servers (VLog posts log lines to VMS2 on this
    /// machine). The numbers are this stand-in's own: the framework's are not known.
    /// </summary>
    public static class Ports
    {
        public const int VMS2 = 19212;
    }

    /// <summary>The network settings in effect.</summary>
    public class NetworkSettings
    {
        public static NetworkSettings Current { get; internal set; } = new NetworkSettings();
    }
}

namespace Zalrafen.Config
{
    /// <summary>Where the machine's configuration files are.</summary>
    public static class ConfigUris
    {
        /// <summary>The network configuration file.</summary>
        public static string NetCfg => Path.Combine(Zalrafen.Kernel.IO.IOConstants.ZALRAFEN_APP_DATA_PATH, "Config", "network.xml");
    }

    public static class NetworkConfigFile
    {
        /// <summary>Reads the network settings file and makes them current; defaults when there is none.</summary>
        public static void LoadAndSetConfig(string path)
        {
            var settings = new Zalrafen.Network.Configuration.NetworkSettings();
            if (path != null && File.Exists(path))
            {
                using (var s = File.OpenRead(path))
                    settings = (Zalrafen.Network.Configuration.NetworkSettings)new XmlSerializer(typeof(Zalrafen.Network.Configuration.NetworkSettings)).Deserialize(s);
            }
            Zalrafen.Network.Configuration.NetworkSettings.Current = settings;
        }
    }
}
