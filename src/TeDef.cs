/*
 * Plain settings classes that ConfigManager reads from and writes to TeDef.xml; each nested class
 * groups the settings of one device or service.
 */
namespace CALRAZO
{
    public class TeDef
    {
        public string SystemName { get; set; }
        public string RemotePath { get; set; }
        /// <summary>
        /// IoC.BeginAccessRemoteFolder opens RemotePath only when this is true and RemoteID is not
        /// empty.
        /// </summary>
        public bool UseRemote { get; set; }
        public string RemoteID { get; set; }
        public string RemotePsw { get; set; }
        public string ReportPath { get; set; }
        /// <summary>
        /// Starts as WHITE on every new instance, including the defaults that ConfigManager builds.
        /// </summary>
        public string Theme { get; set; } = "WHITE";

        public VnaDef VNA { get; set; }
        public SwitchDef Switch { get; set; }
        public CalrazoDef CALRAZO { get; set; }
        public DataBaseDef DB { get; set; }
    }

    public class VnaDef
    {
        public string Model { get; set; }
        public string Connect { get; set; }
        /// <summary>
        /// Given in seconds; IoC turns it into a TimeSpan for the VNA.
        /// </summary>
        public double Timeout { get; set; }
        public bool AutoRefresh { get; set; }
        public bool IsSimulate { get; set; }
    }

    public class SwitchDef
    {
        public string Model { get; set; }
        public string ID { get; set; }
        public string IP { get; set; }
        public string Config { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Given in seconds, like the VNA timeout.
        /// </summary>
        public double Timeout { get; set; }
        public bool IsSimulate { get; set; }
    }

    public class CalrazoDef
    {
        public string Model { get; set; }
        public string IP { get; set; }
        public string Port { get; set; }
        public double Timeout { get; set; }
        public bool IsSimulate { get; set; }
    }

    public class DataBaseDef
    {
        public string Model { get; set; }
        public string Connect { get; set; }
        public bool RecordCameraData { get; set; }
        public double ExpireDays { get; set; }
        public bool IsSimulate { get; set; }
    }
}
