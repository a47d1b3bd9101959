/*
 * Runs a line-based TCP command server through which a remote tester triggers measurements, loads
 * models and channel sets, and reads results. DataCenter holds the published values and status
 * properties. TcpDataCenter owns a listener driven by two timers on its own worker dispatcher: one
 * reopens the listener every second while it is down, and one accepts connections and prunes dead
 * clients every 200 ms. Each accepted socket becomes a TcpDataClient with its own worker, whose 10
 * ms read timer splits incoming text on newline or semicolon and answers each command in order.
 * Init must run before any other call, because every setter goes through the worker's dispatcher.
 */
using ChahoFW;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CALRAZO
{
    /// <summary>
    /// Base for data centers: measured values live in Data, keyed by name, and the status
    /// properties are stored through GetPropertyValue and SetPropertyValue so changes raise
    /// notifications.
    /// </summary>
    public abstract class DataCenter : NotifyPropertyChangedObject, IDataCenter
    {
        [ChahoProperty]
        public bool IsRunning
        {
            get => this.GetPropertyValue<bool>();
            protected set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public TestResultEnum TestResult
        {
            get => this.GetPropertyValue<TestResultEnum>();
            protected set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public double CalFps
        {
            get => this.GetPropertyValue<double>();
            protected set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public double VnaFps
        {
            get => this.GetPropertyValue<double>();
            protected set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public double ReCalCost
        {
            get => this.GetPropertyValue<double>();
            protected set => this.SetPropertyValue(value);
        }

        public virtual bool Init()
        {
            return true;
        }

        public virtual void Term()
        {
        }

        /// <summary>
        /// Returns a snapshot copy, so later writes to Data do not appear in it and callers may
        /// change it freely.
        /// </summary>
        public Dictionary<string, double> GetAllData()
        {
            return new Dictionary<string, double>(this.Data);
        }

        public abstract void SetTestResult(TestResultEnum result);
        public abstract Task SetTestResultAsync(TestResultEnum result);
        public abstract void SetFps(double time, SchedulerType type);
        public abstract Task SetFpsAsync(double time, SchedulerType type);

        public ConcurrentDictionary<string, double> Data { get; } = new ConcurrentDictionary<string, double>();

        /// <summary>
        /// Matches the name case-insensitively: "TcpServer" in any casing yields a TcpDataCenter,
        /// and every other name yields null. A null name throws at ToUpper.
        /// </summary>
        public static IDataCenter NewDataCenter(string model)
        {
            model = model.ToUpper();

            if (model == "TCPSERVER")
            {
                return new TcpDataCenter();
            }

            return null;
        }
    }

    internal class TcpDataCenter : DataCenter, ITcpDataCenter
    {
        [ChahoProperty]
        public string ListenAddress
        {
            get => this.GetPropertyValue<string>();
            set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public int ListenPort
        {
            get => this.GetPropertyValue<int>();
            set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public bool IsListening
        {
            get => this.GetPropertyValue<bool>();
            // Setting this also sets IsRunning, so for this class running means listening.
            protected set
            {
                this.SetPropertyValue(value);
                this.IsRunning = value;
            }
        }

        [ChahoProperty]
        public int ClientCount
        {
            get => this.GetPropertyValue<int>();
            protected set => this.SetPropertyValue(value);
        }

        protected TcpListener Listener { get; set; }
        /// <summary>
        /// Accepted clients. _AddClient, _RemoveClient and _ClearClient each update ClientCount to
        /// match the list.
        /// </summary>
        protected List<TcpDataClient> Clients { get; } = new List<TcpDataClient>();
        protected BackgroundWorker Worker { get; set; }
        /// <summary>
        /// Null until Init runs and null again after Term, so the setters and RestartListen need
        /// Init first.
        /// </summary>
        protected Dispatcher Dispatcher => this.Worker?.Dispatcher;
        protected DispatcherTimer ConnectTimer { get; set; }
        protected DispatcherTimer AcceptTimer { get; set; }


        /// <summary>
        /// Shared by both timer handlers: while one of them runs, a tick of the other returns at
        /// once.
        /// </summary>
        private bool InProcess = false;
        /// <summary>
        /// Starts the worker and creates both timers on its dispatcher, so every tick runs on that
        /// worker's thread. Listening starts at the first connect tick, about a second later, not
        /// here, so ListenAddress and ListenPort must be set by then.
        /// </summary>
        public override bool Init()
        {
            this.Worker = new BackgroundWorker();
            this.Worker.StartBackgroundTask();
            this.ConnectTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, this.ConnectTimerHandler, this.Dispatcher);
            this.ConnectTimer.Start();
            this.AcceptTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, this.AcceptTimerHandler, this.Dispatcher);
            this.AcceptTimer.Start();
            return true;
        }

        /// <summary>
        /// Stops the timers first so that no tick starts during teardown. It then ends each client
        /// and the worker, and closes the listener last.
        /// </summary>
        public override void Term()
        {
            if (this.AcceptTimer != null)
            {
                this.AcceptTimer.Stop();
                this.AcceptTimer = null;
            }

            if (this.ConnectTimer != null)
            {
                this.ConnectTimer.Stop();
                this.ConnectTimer = null;
            }

            foreach (var client in this.Clients)
            {
                client.Term();
            }

            if (this.Worker != null)
            {
                this.Worker.TermBackgroundTask();
                this.Worker = null;
            }

            this._Disconnect();
        }

        /// <summary>
        /// When called from another thread, it re-enters itself synchronously on the worker
        /// dispatcher and returns that call's result. On the dispatcher thread it closes and
        /// reopens the listener. It returns false if the address cannot be parsed or the port
        /// cannot be bound.
        /// </summary>
        public bool RestartListen()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                return this.Dispatcher.Invoke(() =>
                {
                    return this.RestartListen();
                });
            }

            this._Disconnect();
            return this._Connect();
        }

        /// <summary>
        /// Does the same as RestartListen, but queues the work on the dispatcher without blocking
        /// the caller.
        /// </summary>
        public async Task<bool> RestartListenAsync()
        {
            return await this.Dispatcher.InvokeAsync(() =>
            {
                this._Disconnect();
                return this._Connect();
            });
        }

        /// <summary>
        /// Property writes happen on the worker thread. A call from any other thread blocks until
        /// the dispatcher has set the value.
        /// </summary>
        public override void SetTestResult(TestResultEnum result)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.TestResult = result);
                return;
            }

            this.TestResult = result;
        }

        public override async Task SetTestResultAsync(TestResultEnum result)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                this.TestResult = result;
            });
        }

        public override void SetFps(double time, SchedulerType type)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this._SetFps(time, type));
                return;
            }
            this._SetFps(time, type);
        }

        public override async Task SetFpsAsync(double time, SchedulerType type)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                this._SetFps(time, type);
            });
        }

        /// <summary>
        /// Runs every second and only tries to open the listener when it is not already listening.
        /// After a successful open, the clients of the previous listener are ended and dropped, and
        /// ClientCount returns to zero. A failed open just waits for the next tick.
        /// </summary>
        protected void ConnectTimerHandler(object sender, EventArgs e)
        {
            if (this.IsListening)
            {
                return; // 已连接
            }

            if (this.InProcess)
            {
                return; // 避免重入
            }

            this.InProcess = true;
            try
            {
                // 尝试监听
                if (!this._Connect())
                {
                    return;
                }

                this._ClearClient();
            }
            catch (Exception )
            {
            }
            finally
            {
                this.InProcess = false;
            }
        }
        /// <summary>
        /// Runs every 200 ms while listening and accepts at most one pending connection per tick.
        /// If accepting throws, listening stops; the connect timer reopens it within about a
        /// second, which also clears every client.
        /// </summary>
        protected void AcceptTimerHandler(object sender, EventArgs e)
        {
            if (!this.IsListening)
            {
                return; // 未监听
            }

            if (this.InProcess)
            {
                return; // 避免重入
            }

            this.InProcess = true;
            try
            {
                // A client whose connection ended is dropped, and its own worker stopped, here.
                foreach (var client in this.Clients.Where(x => !x.IsConnected).ToArray())
                {
                    this._RemoveClient(client);
                }

                if (!this._Accept())
                {
                    this._Disconnect();
                    return;
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                this.InProcess = false;
            }
        }

        /// <summary>
        /// Always closes any current listener before binding a new one. Parsing the address and
        /// starting the listener both throw on bad input, such as a null address or a port already
        /// in use. In either case IsListening ends false and the method returns false.
        /// </summary>
        protected bool _Connect()
        {
            this._Disconnect();
            try
            {
                this.Listener = new TcpListener(System.Net.IPAddress.Parse(this.ListenAddress), this.ListenPort);
                this.Listener.Start();
                this.IsListening = true;
                return true; // 创建服务
            }
            catch (Exception )
            {
                this.IsListening = false;
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless IsListening is set. When it is set, IsListening ends false even if
        /// stopping the listener throws.
        /// </summary>
        protected void _Disconnect()
        {
            if (this.IsListening)
            {
                try
                {
                    this.Listener.Stop();
                    this.Listener = null;
                }
                catch (Exception )
                {
                }
                finally
                {
                    this.IsListening = false;
                }
            }
        }

        /// <summary>
        /// Pending is checked first because AcceptTcpClient blocks until a connection arrives; this
        /// way it is only called when a connection is waiting. Having no waiting connection counts
        /// as success.
        /// </summary>
        protected bool _Accept()
        {
            if (!this.Listener.Pending())
            {
                return true; // 无新的连接
            }

            try
            {
                var socket = this.Listener.AcceptTcpClient();
                this._AddClient(socket);
                return true;
            }
            catch (Exception )
            {
                return false; // 连接无效
            }
        }

        protected void _ClearClient()
        {
            foreach (var client in this.Clients)
            {
                client.Term();
            }
            this.Clients.Clear();
            this.ClientCount = this.Clients.Count;
        }

        /// <summary>
        /// ClientCount is updated before the client's own worker and timers start in Init.
        /// </summary>
        protected void _AddClient(TcpClient socket)
        {
            var client = new TcpDataClient(socket);
            this.Clients.Add(client);
            this.ClientCount = this.Clients.Count;
            client.Init();
        }

        /// <summary>
        /// A null client is ignored. Otherwise the client leaves the list and the count before its
        /// worker and socket are ended.
        /// </summary>
        protected void _RemoveClient(TcpDataClient client)
        {
            if (client != null)
            {
                this.Clients.Remove(client);
                this.ClientCount = this.Clients.Count;
                client.Term();
            }
        }

        /// <summary>
        /// Rounds to one decimal place, so 12.34 becomes 12.3, and stores the result in the
        /// property chosen by type. Any other SchedulerType value is ignored.
        /// </summary>
        private void _SetFps(double time, SchedulerType type)
        {
            time = Math.Round(time, 1);
            switch (type)
            {
                case SchedulerType.Cal:
                    this.CalFps = time;
                    break;
                case SchedulerType.Vna:
                    this.VnaFps = time;
                    break;
                case SchedulerType.ReCal:
                    this.ReCalCost = time;
                    break;
            }
        }
    }

    /// <summary>
    /// Serves one accepted connection on its own worker thread. Its owner ends it, either when
    /// pruning after IsConnected turns false or when the data center clears all clients.
    /// </summary>
    internal class TcpDataClient : NotifyPropertyChangedObject
    {
        [ChahoProperty]
        public TimeSpan IdleTimeout
        {
            get => this.GetPropertyValue<TimeSpan>();
            protected set => this.SetPropertyValue(value);
        }

        [ChahoProperty]
        public bool IsConnected
        {
            get => this.GetPropertyValue<bool>();
            protected set => this.SetPropertyValue(value);
        }

        protected DateTime LastQueryTime { get; set; } = DateTime.Now;
        protected Queue<string> MessageQueue { get; } = new Queue<string>();
        /// <summary>
        /// A single read never takes more than this 128 KiB buffer or more than the bytes already
        /// available.
        /// </summary>
        protected byte[] Buffer { get; } = new byte[128 * 1024];
        protected Encoding MyEncoding { get; set; } = Encoding.ASCII;

        /// <summary>
        /// Takes the accepted socket and its stream, and sets IsConnected from the socket's current
        /// state. Init must be called before any reading starts.
        /// </summary>
        public TcpDataClient(TcpClient client)
        {
            this.Client = client;
            this.Stream = this.Client.GetStream();
            this.IsConnected = this.Client.Connected;
            this.IdleTimeout = TimeSpan.FromSeconds(0);
        }

        protected TcpClient Client { get; }
        protected NetworkStream Stream { get; }
        protected BackgroundWorker Worker { get; set; }
        protected Dispatcher Dispatcher => this.Worker?.Dispatcher;
        protected DispatcherTimer HealthTimer { get; set; }
        protected DispatcherTimer ReadTimer { get; set; }
        /// <summary>
        /// Holds the text after the last separator of the previous read; it is put in front of the
        /// next read so a command split across reads is rebuilt.
        /// </summary>
        protected string Cache { get; set; }

        /// <summary>
        /// The health timer ticks every second and the read timer every 10 ms, both on this
        /// client's own worker dispatcher.
        /// </summary>
        public void Init()
        {
            this.Worker = new BackgroundWorker();
            this.Worker.StartBackgroundTask();
            this.HealthTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, this.HealthTimerHandler, this.Dispatcher);
            this.HealthTimer.Start();
            this.ReadTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, this.ReadTimerHandler, this.Dispatcher);
            this.ReadTimer.Start();
        }

        /// <summary>
        /// Stops both timers before the worker, then closes the socket.
        /// </summary>
        public void Term()
        {
            if (this.HealthTimer != null)
            {
                this.HealthTimer.Stop();
                this.HealthTimer = null;
            }

            if (this.ReadTimer != null)
            {
                this.ReadTimer.Stop();
                this.ReadTimer = null;
            }

            if (this.Worker != null)
            {
                this.Worker.TermBackgroundTask();
                this.Worker = null;
            }

            this._Disconnect();
        }

        /// <summary>
        /// Shared by the health and read handlers: while one runs, a tick of the other returns at
        /// once.
        /// </summary>
        private bool InProcess = false; // 避免重入
        protected void HealthTimerHandler(object sender, EventArgs e)
        {
            if (this.InProcess)
            {
                return;
            }

            this.InProcess = true;
            try
            {
                this._CheckHealth();
            }
            catch (Exception )
            {
                throw;
            }
            finally
            {
                this.InProcess = false;
            }
        }

        /// <summary>
        /// When reading fails or the peer has closed, the socket is closed and IsConnected turns
        /// false; the data center's accept timer then removes and ends this client. Exceptions
        /// thrown while handling are swallowed, and any messages not yet handled stay queued for
        /// the next tick.
        /// </summary>
        protected void ReadTimerHandler(object sender, EventArgs e)
        {
            if (!this.IsConnected)
            {
                return; // 客户端未连接
            }

            if (this.InProcess)
            {
                return; // 避免重入
            }

            this.InProcess = true;
            try
            {
                if (!this._ReadMessages())
                {
                    this._Disconnect();
                    return;
                }

                this._HandleMessages();
            }
            catch (Exception )
            {
            }
            finally
            {
                this.InProcess = false;
            }
        }

        protected void _Disconnect()
        {
            if (this.IsConnected)
            {
                try
                {
                    this.Client.Close();
                }
                catch (Exception )
                {
                }
                finally
                {
                    this.IsConnected = false;
                }
            }
        }

        /// <summary>
        /// Always reports healthy.
        /// </summary>
        protected bool _CheckHealth()
        {
            return true;
        }

        /// <summary>
        /// Reads only what is already available, so Read does not block the worker. Text is split
        /// on newline or semicolon, and complete commands are queued, while a trailing piece with
        /// no separator is kept in Cache. For example, Cache "RES" plus received "ULT?\nSCO" gives
        /// "RESULT?\nSCO", which splits into "RESULT?" and "SCO". Because the text does not end
        /// with a separator, "SCO" goes back to Cache and only "RESULT?" is queued.
        /// </summary>
        protected bool _ReadMessages()
        {
            try
            {
                if (this.Client.Available > 0)
                {
                    var length = Math.Min(this.Buffer.Length, this.Client.Available);
                    var size = this.Stream.Read(this.Buffer, 0, length);
                    if (size > 0)
                    {
                        var str = this.Cache + this.MyEncoding.GetString(this.Buffer, 0, size);
                        this.Cache = "";
                        var messages = str.Split(new char[] { '\n', ';', }, StringSplitOptions.RemoveEmptyEntries);

                        var count = messages.Length;

                        // str is never empty here because size is above zero. If str ends without
                        // a separator, messages holds at least one piece, so Last always finds
                        // one.
                        if (str[str.Length - 1] != '\n' && str[str.Length - 1] != ';')
                        {
                            this.Cache = messages.Last();
                            count--;
                        }

                        for (int i = 0; i < count; ++i)
                        {
                            this.MessageQueue.Enqueue(messages[i]);
                        }
                    }
                }
                else if (this.Client.Client.Poll(0, SelectMode.SelectRead) && this.Client.Available == 0)
                {
                    // With no data buffered, a zero-wait Poll reports readable only when the peer
                    // has shut down or the connection has reset, so this detects a close without
                    // blocking.
                    return false; // 对方已关闭连接
                }

                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Empties the whole queue on each tick, handling commands in arrival order; the handlers'
        /// return values are not checked.
        /// </summary>
        protected bool _HandleMessages()
        {
            while (this.MessageQueue.Any())
            {
                var message = this.MessageQueue.Dequeue();
                this._HandleMessage(message);
            }

            return true;
        }

        /// <summary>
        /// Each command is trimmed, upper-cased and stripped of leading and trailing asterisks, so
        /// " *recal* " becomes "RECAL". Only RECAL must match exactly; the other commands match by
        /// prefix, and anything unmatched is treated as a data query by key name.
        /// </summary>
        protected bool _HandleMessage(string message)
        {
            var content = message.Trim().ToUpper().Trim('*');

            if (content == "RECAL")
            {
                this._HandleRecal(content);
            }
            else if (content.StartsWith("MODEL"))
            {
                this._HandleLoadModel(content);
            }
            else if (content.StartsWith("CHANNEL"))
            {
                this._HandleLoadChannel(content);
            }
            else if (content.StartsWith("RESULT?"))
            {
                this._HandleQueryTestResult();
            }
            else if (content.StartsWith("SCORE"))
            {
                this._HandleQueryScore(content);
            }
            else
            {
                this._HandleQueryData(content);
            }

            return false;
        }

        /// <summary>
        /// Asks the scheduler to recalibrate up to three times and stops at the first success. It
        /// replies "1" on success or "0" after three failures, each followed by a newline, and
        /// returns false if the write fails.
        /// </summary>
        protected bool _HandleRecal(string catalog)
        {
            int result = 0;
            catalog = catalog?.Trim('?');
            for (int i = 0; i < 3; ++i)
            {
                if (IoC.MeasureScheduler.Recal())
                {
                    result = 1;

                    break;
                }
            }

            try
            {
                var response = result.ToString() + "\n";
                var data = this.MyEncoding.GetBytes(response);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The key is the command with question marks trimmed from both ends, so "FREQ?" looks up
        /// FREQ; since the command was upper-cased, only upper-case keys can match. In Single
        /// trigger mode, each of up to three attempts first triggers a measurement and skips the
        /// lookup if the trigger fails. Values come from IoC.DataCenter. When no attempt finds the
        /// key, nothing is written back and false is returned.
        /// </summary>
        protected bool _HandleQueryData(string catalog)
        {
            double value = 0;
            bool result = false;
            catalog = catalog?.Trim('?');
            for (int i = 0; i < 3; ++i)
            {
                if (IoC.MeasureScheduler.TriggerMode == TriggerMode.Single && !IoC.MeasureScheduler.Trigger())
                {
                    continue;
                }
                if (IoC.DataCenter.Data.TryGetValue(catalog, out value))
                {
                    result = true;
                    break;
                }
            }

            if (!result)
            {
                return false;
            }

            try
            {
                var response = value.ToString() + "\n";
                var data = this.MyEncoding.GetBytes(response);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// In Single mode it tries up to three triggers, but replies whether or not one succeeded;
        /// in other modes it replies at once. The reply is the current TestResult enum name in
        /// upper case.
        /// </summary>
        protected bool _HandleQueryTestResult()
        {
            for (int i = 0; i < 3; ++i)
            {
                if (IoC.MeasureScheduler.TriggerMode == TriggerMode.Single && !IoC.MeasureScheduler.Trigger())
                {
                    continue;
                }
                break;
            }

            try
            {
                var value = $"{IoC.DataCenter.TestResult}".ToUpper();
                var response = value + "\n";
                var data = this.MyEncoding.GetBytes(response);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 处理加载机型命令
        /// Model:[path]
        /// 路径的 \ 替换为 /
        /// 返回 1 = 成功； 0 = 失败；
        /// </summary>
        /// <param name="catalog"></param>
        /// <returns></returns>
        protected bool _HandleLoadModel(string catalog)
        {
            try
            {
                int result = 0;
                // The command is split on an ASCII or full-width colon, and only the second piece
                // is used, so "MODEL:A/B" loads "A/B" and any later colon cuts the path short. The
                // path arrives upper-cased. With no colon, parts[1] throws, so nothing is replied
                // and false is returned.
                string[] parts = catalog.Split(new char[] { ':', '：' }, StringSplitOptions.RemoveEmptyEntries);
                // The path is checked first: a path outside the unit directory gets the reply "0"
                // without LoadModel being called. Loading runs synchronously on the scheduler's
                // dispatcher, so this client's worker waits for it to finish.
                var ret = _IsInUnitDirectory(parts[1]) && IoC.MeasureScheduler.Dispatcher.Invoke(() =>
                {
                    return IoC.Calculator.LoadModel(parts[1]);
                });

                if (!ret)
                {
                    result = 0;
                }
                else
                {
                    result = 1;
                }

                var response = result.ToString() + "\n";
                var data = this.MyEncoding.GetBytes(response);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the path against the unit directory, or against the current directory when none
        /// is set, and accepts it only if the result stays under that root. The root gets a
        /// trailing separator so that a sibling folder such as Units2 is not taken for Units. ".."
        /// segments are resolved first, so "../Units2/a" is refused. An absolute path replaces the
        /// root in Combine and is checked the same way, and any exception counts as outside.
        /// </summary>
        private static bool _IsInUnitDirectory(string path)
        {
            try
            {
                var root = Path.GetFullPath(string.IsNullOrEmpty(IoC.UnitDirectory) ? "." : IoC.UnitDirectory);
                root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(root, path));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 处理加载频点命令
        /// Channel:[Master(MG1,MG2)];[slave(MG2,MG1)];[Station(2485,2501,2551,2586,2445,2498,2535,2576)];[LTE(21,40000,101,101,23,23)];[WIFI_MIMO_LOW(11,2412,2412,4,4)];[WIFI_MIMO_HIGH(11,2412,2412,4,4)];[BT((40.41.42.43.44.45.46.46.47.48.49.50.51.52.53.53.54.55.56.57.58.59.60.61.62.63.64.65.66.67.68.69.70.71.72.73.74.75),2441.5195312,2440,5,5)]
        /// 返回 1 = 成功； 0 = 失败；
        /// </summary>
        /// <param name="catalog"></param>
        /// <returns></returns>
        protected bool _HandleLoadChannel(string catalog)
        {
            try
            {
                int result = 0;
                string[] parts = catalog.Split(new char[] { ':', '：' }, StringSplitOptions.RemoveEmptyEntries);
                // The text after the first colon goes to LoadChannel on the scheduler's dispatcher
                // without any directory check, and the result is replied as "1" or "0".
                var ret = IoC.MeasureScheduler.Dispatcher.Invoke(() =>
                {
                    return IoC.Calculator.LoadChannel(parts[1]);
                });

                if (!ret)
                {
                    result = 0;
                }
                else
                {
                    result = 1;
                }

                var response = result.ToString() + "\n";
                var data = this.MyEncoding.GetBytes(response);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        protected bool _HandleQueryScore(string catalog)
        {
            // Remove(0, 6) drops "SCORE" and the one character after it, so "SCORE:S11,S21" leaves
            // "S11,S21". A bare "SCORE" is too short and throws, and the read handler swallows
            // that exception.
            var str = catalog.Remove(0, 6);
            // Empty entries are kept, and an empty item is a prefix of every key, so "SCORE:"
            // returns every value.
            var items = str.Split(',');
            bool result = false;
            // In Single mode up to three triggers are tried and a reply is sent only after one of
            // them succeeds; in other modes the reply is sent immediately.
            for (int i = 0; i < 3; ++i)
            {
                if (IoC.MeasureScheduler.TriggerMode == TriggerMode.Single)
                {
                    if (IoC.MeasureScheduler.Trigger())
                    {
                        result = true;
                        break;
                    }
                }
                else
                {
                    result = true;
                    break;
                }
            }

            if (!result)
            {
                return false;
            }

            try
            {
                // Works on a snapshot of Data. Every key that starts with any requested item is
                // added as key,value, and the pairs are joined by commas in the snapshot's order.
                // With item S11 and a key S11_MAX holding 1.5, the reply is "S11_MAX,1.5" plus a
                // newline; with no match the reply is only a newline.
                var kvps = IoC.DataCenter.Data.ToArray();
                str = "";
                foreach (var pair in kvps)
                {
                    if (items.Any(x => pair.Key.StartsWith(x)))
                    {
                        if (!string.IsNullOrWhiteSpace(str))
                        {
                            str += ",";
                        }
                        str += $"{pair.Key},{pair.Value}";
                    }
                }

                str += "\n";
                var data = this.MyEncoding.GetBytes(str);
                this.Stream.Write(data, 0, data.Length);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }
    }
}
