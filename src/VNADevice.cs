/*
 * Base driver for network analyzers reached over VISA: CreateVNADevice picks a model subclass from
 * a model string, and each subclass overrides the virtual setup, state, data and calibration
 * methods using the protected send and read helpers here. _Connect opens the session named by
 * ConnectString, applies Timeout and then calls SetupVNA; every helper first checks IsConnected
 * and returns false or null when it is off. An exception during an exchange, or a reply that
 * cannot be parsed, closes the session through _Disconnect, so later calls fail until Reconnect
 * succeeds. Several commands given to one helper are joined with semicolons into one line.
 */
using Ivi.Visa;
using Keysight.Visa;
using System;
using System.Linq;
using CAT;

namespace CALRAZO
{
    public class VNADevice : ChahoFW.NotifyPropertyChangedObject, IVna
    {
        private bool InProcess;
        public VNADevice()
        {
        }
        /// <summary>
        /// While true, each command sent and reply read is written to the debug log; it starts true
        /// and nothing here changes it.
        /// </summary>
        private Boolean DoLogger { get; set; }=true;
        /// <summary>
        /// The open session, set by _Connect and set back to null by _Disconnect; the helpers use
        /// it only after checking IsConnected.
        /// </summary>
        protected IMessageBasedSession Session { get; set; }
        /// <summary>
        /// The VISA resource string that _Connect passes to ResourceManager.Open.
        /// </summary>
        [ChahoFW.ChahoProperty]
        public string ConnectString
        {
            get { return GetPropertyValue<string>(); }
            set { SetPropertyValue(value); }
        }
        /// <summary>
        /// Converted to whole milliseconds for the session only in _Connect, so 2.5 seconds becomes
        /// 2500 and a change takes effect at the next connect.
        /// </summary>
        [ChahoFW.ChahoProperty]
        public TimeSpan Timeout
        {
            get { return GetPropertyValue<TimeSpan>(); }
            set { SetPropertyValue(value); }
        }
        /// <summary>
        /// Set true by _Connect once a message-based session is open and false by _Disconnect.
        /// </summary>
        [ChahoFW.ChahoProperty]
        public bool IsConnected
        {
            get { return GetPropertyValue<bool>(); }
            protected set { SetPropertyValue(value); }
        }
        /// <summary>
        /// Channel settings and traces last read by UpdateState; ZND publishes it together with
        /// AxisX only after the whole read succeeds.
        /// </summary>
        [ChahoFW.ChahoProperty]
        public ChahoFW.Device.VnaChannel State
        {
            get { return GetPropertyValue<ChahoFW.Device.VnaChannel>(); }
            protected set { SetPropertyValue(value); }
        }
        [ChahoFW.ChahoProperty]
        public ChahoFW.TraceCollection TraceCollection
        {
            get { return GetPropertyValue<ChahoFW.TraceCollection>(); }
            protected set { SetPropertyValue(value); }
        }
        /// <summary>
        /// Stimulus values of the sweep, one per point, read by UpdateState and paired with trace
        /// data in UpdateData.
        /// </summary>
        [ChahoFW.ChahoProperty]
        public double[] AxisX
        {
            get { return GetPropertyValue<double[]>(); }
            protected set { SetPropertyValue(value); }
        }
        [ChahoFW.ChahoProperty]
        public bool IsLoaded
        {
            get { return GetPropertyValue<bool>(); }
            set { SetPropertyValue(value); }
        }
        [ChahoFW.ChahoProperty]
        public bool CalEnable
        {
            get { return GetPropertyValue<bool>(); }
            set { SetPropertyValue(value); }
        }
        /// <summary>
        /// These base implementations do nothing and report success, or null for the calkit list.
        /// Each model overrides them in its own command set.
        /// </summary>
        public virtual bool SetVnaState(int chID,CAT.VNA.CatVnaChannel vnaChannel)
        {
            return true;
        }
        public virtual string[] UpdateCalkitList()
        {
            return null;
        }
        public virtual bool SelectCalkit(int chID, string calkit)
        {
            return true;
        }
        public virtual bool MecRTCalibrate(int chID, string str)
        {
            return true;
        }
        public virtual bool MecCalibrate(int chID, string str)
        {
            return true;
        }
        public virtual bool ECalibrate(int chID, string arg)
        {
            return true;
        }
        /// <summary>
        /// The upper-cased model is tested in this order: exactly ZND, exactly E5071C, then any
        /// name containing 485, then any containing CAT. So e5071c gives E5071C and CAT485 gives
        /// ITest485, because 485 is tested first; anything else gives null.
        /// </summary>
        public static VNADevice CreateVNADevice(string model)
        {
            if (model.ToUpper() == "ZND")
            {
                return new ZND();
            }
            else if(model.ToUpper()== "E5071C")
            {
                return new E5071C();
            }
            else if (model.ToUpper().Contains("485"))
            {
                return new ITest485();
            }
            else if (model.ToUpper().Contains("CAT"))
            {
                return new VNA.CatDevice();
            }
            else
            {
                return null;
            }
        }
        public virtual void Init()
        {
        }
        public virtual void Term()
        {
            _Disconnect();
        }
        /// <summary>
        /// _Connect also disconnects first, so this reopens the session from ConnectString and runs
        /// SetupVNA again.
        /// </summary>
        public virtual bool Reconnect()
        {
            _Disconnect();
            return _Connect();
        }
        public virtual bool SetupVNA()
        {
            return true;
        }
        public virtual bool UpdateState(int channelid=1)
        {
            return true;
        }
        public virtual bool UpdateData(int channelid=1)
        {
            return true;
        }
        public virtual void Disconnect()
        {
            _Disconnect();
        }
        /// <summary>
        /// Writes the commands as one line, so A and B go out as A;B, without waiting for the
        /// instrument. No commands still returns true when connected but false when not; a write
        /// failure closes the session.
        /// </summary>
        protected bool SendCommand(params string[] commands)
        {
            if (!IsConnected) return false;
            try
            {
                if (commands == null || !commands.Any()) return true;
                var command = string.Join(";", commands);
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>{command}");
                Session.FormattedIO.WriteLine(command);
                return true;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return false;
            }
        }
        protected bool SendCommandAndWaitUntilDone(params string[] commands)
        {
            if (!IsConnected) return false;
            try
            {
                if (commands == null || !commands.Any()) return true;
                var command = string.Join(";", commands);
                Session.FormattedIO.WriteLine(command);
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>{command}");

                // *OPC? makes the instrument answer only when its pending operations are complete,
                // so the blocking ReadLine holds the call until then or until the session timeout,
                // which throws and closes the session. The reply itself is not checked.
                Session.FormattedIO.WriteLine($"*OPC?");
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>*OPC?");
                var result = Session.FormattedIO.ReadLine();
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA<={result}");
                return true;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return false;
            }
        }
        /// <summary>
        /// The same completion wait without a command first, used after commands sent with
        /// SendCommand.
        /// </summary>
        protected bool WaitUntilDone()
        {
            if (!IsConnected) return false;
            try
            {
                Session.FormattedIO.WriteLine($"*OPC?");
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>*OPC?");
                var result = Session.FormattedIO.ReadLine();
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA<={result}");
                return true;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return false;
            }
        }
        protected string ReadString(params string[] commands)
        {
            if (!IsConnected) return null;
            try
            {
                var command = string.Join(";", commands);
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>{command}");
                Session.FormattedIO.WriteLine(command);
                var result = Session.FormattedIO.ReadLine();
                // Removes in turn surrounding whitespace, newlines, double quotes and single
                // quotes: Trc1 in single quotes followed by a newline becomes Trc1. Quotes inside
                // the text stay.
                result = result.Trim().Trim('\n').Trim('\"').Trim('\'').Trim();
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA<={result}");
                return result;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected string[] ReadStringBlock(params string[] commands)
        {
            if (!IsConnected) return null;
            // ReadString has already closed the session on its own failure; its null result then
            // throws on Split and gives null here. Items are not trimmed, so 1, 2 gives 1 and a
            // second item with a leading space.
            var result = ReadString(commands);
            try
            {
                return result.Split(',');
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        /// <summary>
        /// The instrument's numbers are parsed in the invariant culture. A null or unparsable reply
        /// throws inside the try, so the session is closed and null is returned. ReadInt, ReadLong
        /// and ReadIntBlock behave the same way.
        /// </summary>
        protected double? ReadDouble(params string[] commands)
        {
            if (!IsConnected) return null;
            var result = ReadString(commands);
            try
            {
                return double.Parse(result, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected int? ReadInt(params string[] commands)
        {
            if (!IsConnected) return null;
            var result = ReadString(commands);
            try
            {
                return int.Parse(result);
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected long? ReadLong(params string[] commands)
        {
            if (!IsConnected) return null;
            var result = ReadString(commands);
            try
            {
                return long.Parse(result);
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected int[] ReadIntBlock(params string[] commands)
        {
            if (!IsConnected) return null;
            var result = ReadString(commands);
            try
            {
                // One unparsable item fails the whole block: 1,2,x returns null and closes the
                // session.
                return result.Split(',').Select(x => int.Parse(x)).ToArray();
            }
            catch (Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected double[] ReadDoubleBlock(params string[] commands)
        {
            if (!IsConnected) return null;
            try
            {
                var command = string.Join(";", commands);
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>{command}");
                Session.FormattedIO.WriteLine(command);
                // Reads an IEEE 488.2 binary block of doubles, so the instrument must already send
                // binary data, as ZND's SetupVNA arranges.
                var value = Session.FormattedIO.ReadLineBinaryBlockOfDouble();
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA<={value}");
                return value;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected byte[] ReadByteBlock(params string[] commands)
        {
            if (!IsConnected) return null;
            try
            {

                var command = string.Join(";", commands);
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA=>{command}");
                Session.FormattedIO.WriteLine(command);
                var value = Session.FormattedIO.ReadLineBinaryBlockOfByte();
                if (DoLogger)
                    ChahoFW.Logger.Debug($"VNA<={value}");
                return value;
            }
            catch (System.Exception)
            {
                _Disconnect();
                return null;
            }
        }
        protected bool? ReadBool(params string[] commands)
        {
            if (!IsConnected) return null;
            var result = ReadString(commands);
            try
            {
                // An empty reply counts as a failed exchange and closes the session.
                if (string.IsNullOrWhiteSpace(result))
                {
                    _Disconnect();
                    return null;
                }
                // Matched by substring with true tested first: 1 and ON give true, 0 and OFF give
                // false, and 10 gives true. Any other reply gives null but keeps the session open.
                if (result.Contains("1") || result.Contains("ON")) return true;
                if (result.Contains("0") || result.Contains("OFF")) return false;
                return null;
            }
            catch (Exception)
            {
                _Disconnect();
                return null;
            }
        }
        /// <summary>
        /// True when the channel's error correction is on; its query is the same in every dialect.
        /// </summary>
        protected bool IsCorrected(int chID)
        {
            // A failed read gives null, which counts here as not corrected.
            return ReadBool($":SENSe{chID}:CORRection:STATe?") == true;
        }
        /// <summary>
        /// The analyzer ports listed in text such as "1,2", in that order: null unless there is at
        /// least one and each is a distinct number from 1 to 4.
        /// </summary>
        protected static int[] ParsePorts(string text)
        {
            // Each item is trimmed, and any that is not a number from 1 to 4 becomes 0, which
            // rejects the list. So 1, 3 gives [1,3]; 1,,2 gives [1,2] since empty items are
            // dropped; 1,5 and 2,2 give null; null text gives no items and so null.
            var ports = (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x.Trim(), out int port) && port >= 1 && port <= 4 ? port : 0).ToArray();
            return ports.Any() && ports.All(x => x > 0) && ports.Distinct().Count() == ports.Length ? ports : null;
        }
        /// <summary>
        /// A mechanical calibration step such as "OPEN 1" or "THRU 1,2": its standard in upper case,
        /// and its ports as ParsePorts reads them.
        /// </summary>
        protected static string ParseStep(string step, out int[] ports)
        {
            // Splits once at the first space: thru 1,2 gives THRU with ports [1,2]; DONE alone
            // gives DONE with null ports; empty or null text gives an empty standard and null
            // ports.
            var parts = (step ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            ports = parts.Length == 2 ? ParsePorts(parts[1]) : null;
            return parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        }
        /// <summary>
        /// Closes any existing session first, then opens ConnectString through VISA. A resource
        /// that is not message based is closed again, leaves Session null and returns false.
        /// </summary>
        protected virtual bool _Connect()
        {
            _Disconnect();
            try
            {
                ResourceManager rmgr = new ResourceManager(); 
                object resource=rmgr.Open(ConnectString);
                Session =resource as IMessageBasedSession;
                if (DoLogger)
                    ChahoFW.Logger.Debug("Connect");
                if (Session==null)
                {
                    (resource as IDisposable)?.Dispose();
                    if (DoLogger)
                        ChahoFW.Logger.Error("Connect Failed");
                    IsConnected = false;
                    return false;
                }
                // The timeout is set before SetupVNA sends anything, and IsConnected is set true
                // first because every send helper refuses to write otherwise. SetupVNA's result
                // does not change what this method returns.
                Session.TimeoutMilliseconds = (int)Timeout.TotalMilliseconds;
                IsConnected = true;
                SetupVNA();
                return true;
            }
            catch (System.Exception)
            {
                IsConnected = false;
                return false;
            }
        }
        protected virtual void _Disconnect()
        {
            // Only an open connection is closed, so a second call, as in the helpers' error paths
            // and _Connect, does nothing.
            if (IsConnected)
            {
                try
                {
                    if (DoLogger)
                        ChahoFW.Logger.Debug("Disconnect");
                    // Clear sends a device clear, so a half-finished exchange is abandoned before
                    // the session is released.
                    Session.Clear();
                    Session.Dispose();
                }
                catch (System.Exception)
                {
                    // An instrument that is gone fails Clear; its session is still released.
                    Session.Dispose();
                    return;
                }
                finally
                {
                    // The finally block runs even after the early return in the catch, so Session
                    // and IsConnected are reset on both paths.
                    Session = null;
                    IsConnected = false;
                }
            }
        }
    }
}
