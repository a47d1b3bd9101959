/*
 * Keeps the program's shared services and directories in static properties and drives start-up and
 * shutdown. LaunchSystem must run first: it starts the shared background worker, creates the
 * config and unit managers, and fixes the directories relative to the current directory.
 * InitSystem then loads the settings and builds and initializes the devices, data center,
 * calculator and scheduler, starting the scheduler last; TermSystem ends the scheduler first.
 * BeginAccessRemoteFolder and EndAccessRemoteFolder bracket any use of the remote folder.
 */
using CAT.SWITCH;
using ChahoFW;
using ChahoFW.Client.Chart;
using CLibBase;
using System;
using System.IO;
using System.Windows.Threading;

namespace CALRAZO
{
    public static class IoC
    {
        public static Dispatcher MainDispatcher { get; set; }
        public static BackgroundWorker BackgroundWorker { get; set; }
        /// <summary>
        /// Throws NullReferenceException while BackgroundWorker is null, that is, before
        /// LaunchSystem or after ShutdownSystem.
        /// </summary>
        public static Dispatcher BackgroundDispatcher => BackgroundWorker.Dispatcher;

        public static string BinDirectory { get; set; }
        public static string WorkDirectory { get; set; }
        public static string ConfigDirectory { get; set; }
        public static string UnitDirectory { get; set; }
        public static string Version { get; set; }

        public static UnitManager UnitManager { get; set; }
        public static ConfigManager ConfigMgr { get; set; }

        public static IDataCenter DataCenter { get; set; }
        public static IVna VNA { get; set; }
        public static CatSwitch Switch { get; set; }
        public static bool SwitchIsPresent { get; set; } = false;
        public static IMeasureScheduler MeasureScheduler { get; set; }
        public static ICalculator Calculator { get; set; }
        public static ISParaChart MainChart { get; set; }

        public static void LaunchSystem()
        {
            BackgroundWorker = new BackgroundWorker()
            {
                ThreadName = "Background",
            };
            BackgroundWorker.StartBackgroundTask();
            // ConfigManager is created before _LaunchPath sets ConfigDirectory. This works because
            // its ConfigPath is only read later, in LoadTedef.
            ConfigMgr = new ConfigManager();
            UnitManager = new UnitManager();

            _LaunchPath();
        }

        public static void ShutdownSystem()
        {
            if (BackgroundWorker != null)
            {
                BackgroundWorker.TermBackgroundTask();
                BackgroundWorker = null;
            }
        }

        public static void InitSystem()
        {
            ConfigMgr.LoadTedef();

            UnitManager.Init();

            //数采设备
            var vnaDef = ConfigMgr.TeDef.VNA;
            VNA = VNADevice.CreateVNADevice(vnaDef.Model);
            VNA.ConnectString = vnaDef.Connect;
            // The configured timeout is in seconds.
            VNA.Timeout = TimeSpan.FromSeconds(vnaDef.Timeout);

            // The switch is only built when SwitchIsPresent was set to true beforehand. An unknown
            // model leaves Switch null, and its Init below is then skipped.
            if (SwitchIsPresent)
            {
                var switchDef = ConfigMgr.TeDef.Switch;
                Switch = CatSwitch.CreateSwitch(switchDef.Model);
                if (Switch != null)
                {
                    Switch.Model = switchDef.Model;
                    Switch.IP = switchDef.IP.Trim();
                    Switch.Port = switchDef.Port;
                    Switch.Timeout = TimeSpan.FromSeconds(switchDef?.Timeout ?? 1);
                    Switch.ConfigPath = Path.Combine(IoC.ConfigDirectory, switchDef.Config);
                    Switch.IsSimulate = switchDef.IsSimulate;
                }
            }

            // Listens on all local interfaces on a fixed port; the CALRAZO entries in TeDef are
            // not consulted here.
            DataCenter = CALRAZO.DataCenter.NewDataCenter("TcpServer");
            if (DataCenter is ITcpDataCenter tcp)
            {
                tcp.ListenAddress = "0.0.0.0";
                tcp.ListenPort = 8888;
            }

            // 业务处理层
            MeasureScheduler = new MeasureScheduler();

            // Resolved against the current directory, which gives the same folder that _LaunchPath
            // stores as UnitDirectory.
            var dir = new DirectoryInfo("..\\Units");
            Calculator = CALRAZO.Calculator.NewCalculator("File", dir.FullName);

            // 初始化
            Calculator?.Init();
            VNA?.Init();  // 数采初始化
            Switch?.Init(); // 开关初始化
            DataCenter?.Init(); // 数据中心初始化
            MeasureScheduler?.Init(); // 调度中心最后初始化
        }

        public static void TermSystem()
        {
            MeasureScheduler?.Term(); // 调度中心最前终止
            VNA?.Term();  // 数采终止
            Switch?.Term(); // 开关终止
            DataCenter?.Term(); // 数据中心终止
            Calculator?.Term(); // 算法终止
        }

        /// <summary>
        /// All paths are relative to the current directory: its parent, and the Config and Units
        /// folders beside it, written with Windows separators.
        /// </summary>
        private static void _LaunchPath()
        {
            BinDirectory = new DirectoryInfo(".").FullName;
            WorkDirectory = new DirectoryInfo("..").FullName;
            ConfigDirectory = new DirectoryInfo("..\\Config").FullName;
            UnitDirectory = new DirectoryInfo("..\\Units").FullName;
        }

        private static FromSharedFoldersInDomain m_FolderAccessor = null;

        /// <summary>
        /// Disposes any earlier accessor first. A new one is opened only when UseRemote is set and
        /// RemoteID is not empty, so true is also returned when nothing was opened. False means
        /// opening threw, and the error is logged.
        /// </summary>
        public static bool BeginAccessRemoteFolder()
        {
            if (m_FolderAccessor != null)
            {
                m_FolderAccessor.Dispose();
                m_FolderAccessor = null;
            }

            try
            {
                if (IoC.ConfigMgr.TeDef.UseRemote && !string.IsNullOrEmpty(IoC.ConfigMgr.TeDef.RemoteID))
                {
                    m_FolderAccessor = new FromSharedFoldersInDomain(IoC.ConfigMgr.TeDef.RemotePath, IoC.ConfigMgr.TeDef.RemoteID, IoC.ConfigMgr.TeDef.RemotePsw);
                }

                return true;
            }
            catch (Exception err)
            {
                Logger.Error($"[Ioc] Failed to access remote folder, dir=[{IoC.ConfigMgr.TeDef.RemotePath}], user=[{IoC.ConfigMgr.TeDef.RemoteID}]", err);
                return false;
            }
        }

        /// <summary>
        /// Releases the accessor opened by BeginAccessRemoteFolder; when there is none, it does
        /// nothing.
        /// </summary>
        public static void EndAccessRemoteFolder()
        {
            if (m_FolderAccessor != null)
            {
                m_FolderAccessor.Dispose();
                m_FolderAccessor = null;
            }
        }
    }
}
