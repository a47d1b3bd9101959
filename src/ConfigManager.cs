/*
 * Loads and saves the station settings object, kept in TeDef.xml under the configuration
 * directory. LoadTedef makes sure the directory and the file exist, writing a built-in default set
 * when the file is missing, and then reads the file back. Any failure along the way is logged and
 * replaced by the defaults, which are then saved. SaveTedef writes whatever TeDef holds at that
 * moment, so changes made in memory persist only once it is called.
 */
using System;
using System.Linq;
using System.IO;

namespace CALRAZO
{
    public class ConfigManager
    {
        private string _ConfigPath;
        public string ConfigPath
        {
            get
            {
                // Read lazily, so the manager can be built before IoC.ConfigDirectory is set. The
                // value is cached at the first non-blank read; while the directory is still blank
                // it is read again on every call.
                if (string.IsNullOrWhiteSpace(this._ConfigPath))
                {
                    this._ConfigPath = IoC.ConfigDirectory;
                }

                return this._ConfigPath;
            }
        }

        public TeDef TeDef { get; private set; }

        /// <summary>
        /// Builds a new object on every call, so no caller shares the default instance with
        /// another.
        /// </summary>
        private TeDef CreateDefaultTedef()
        {
            return new TeDef()
            {
                SystemName = "STATION001",
                RemotePath = "",
                ReportPath = "",
                VNA = new VnaDef()
                {
                    Model = "E5071C",
                    Connect = "TCPIP0::192.168.100.124::INSTR",
                    Timeout = 1f,
                },
                Switch = new SwitchDef()
                {
                    Model = "SPXT",
                    IP = "192.168.100.199",
                    Port = 8088,
                    Timeout = 1,
                    Config = "SPxT.xlsx",
                },
                CALRAZO = new CalrazoDef()
                {
                    Model = "CALRAZO",
                    IP = "127.0.0.1",
                    Port = "8888",
                    Timeout = 1,
                    IsSimulate = true,
                },
                DB = new DataBaseDef()
                {
                    Model = "Mongo",
                    Connect = "mongo://localhost:27017",
                    RecordCameraData = true,
                },
            };
        }

        public void LoadTedef()
        {
            if (!Directory.Exists(this.ConfigPath))
            {
                try
                {
                    Directory.CreateDirectory(this.ConfigPath);
                }
                catch (Exception err)
                {
                    ChahoFW.Logger.Error($"[Config] Can't create directory=[{this.ConfigPath}]", err);
                    this.TeDef = CreateDefaultTedef();
                    this.SaveTedef();
                    return;
                }
            }

            var tedef_path = Path.Combine(this.ConfigPath, "TeDef.xml");
            if (!File.Exists(tedef_path))
            {
                // When the file is absent, defaults are written first and then read back below
                // like any other file. If that write fails, the read fails too and the catch falls
                // back to defaults.
                var option = CreateDefaultTedef();
                try
                {
                    ChahoFW.Xml.Helper.XmlSerializeToFile(option, tedef_path);
                }
                catch (Exception err)
                {
                    ChahoFW.Logger.Error($"[Config] Failed to save default tedef to path=[{tedef_path}]", err);
                }
            }

            try
            {
                // Every path through this method ends with TeDef set, either to the file's
                // contents or to the defaults.
                this.TeDef = ChahoFW.Xml.Helper.XmlDeserializeFromFile<TeDef>(tedef_path);
            }
            catch (Exception err)
            {
                ChahoFW.Logger.Error($"[Config] Failed to load tedef from path=[{tedef_path}]", err);
                this.TeDef = CreateDefaultTedef();
                this.SaveTedef();
            }
        }

        /// <summary>
        /// Logs and returns false instead of throwing when the write fails; TeDef itself is not
        /// changed.
        /// </summary>
        public bool SaveTedef()
        {
            var tedef_path = Path.Combine(this.ConfigPath, "TeDef.xml");
            try
            {
                ChahoFW.Xml.Helper.XmlSerializeToFile(this.TeDef, tedef_path);
                return true;
            }
            catch (Exception err)
            {
                ChahoFW.Logger.Error($"[Config] Failed to save default tedef to path=[{tedef_path}]", err);
                return false;
            }
        }
    }
}
