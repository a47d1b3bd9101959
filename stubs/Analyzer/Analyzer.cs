// Stand-in for the network analyzer (a device, not rebuilt): a console program listening on
// 127.0.0.1 that answers the SCPI of the station's drivers (E5071C, ITest485, ZND and CatDevice).
// It keeps per channel the sweep, segments and traces with their scale and markers 1-9, and
// computes trace data from the channel's frequencies by a band-pass model centred in the sweep.
// It holds a few named calibration kits and, per channel, the selected kit, the standards measured
// and the correction (off, or on with its kind and ports), set and read in each dialect's commands.
// Set commands it does not model are ignored; a command it cannot handle is logged and unanswered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VnaStandIn
{
    /// <summary>
    /// Runs a loopback SCPI server: each accepted client gets a background thread that reads ASCII
    /// lines, splits them at semicolons and passes each command to _Handle under a lock on the
    /// channel table, so every connection shares one instrument state. _Handle matches the header
    /// against each dialect's patterns in turn and passes the work to _Sweep, _Scale, _Marker or
    /// the calibration helpers. Queries answer with a text line or with a definite-length block of
    /// 64-bit reals, in the byte order last set by FORMAT:BORDER. A channel or trace is created the
    /// first time a command names it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: VnaStandIn [port], 5025 by default; Enter or the end of input stops it.
        /// </summary>
        public static void Main(string[] args)
        {
            var analyzer = new Analyzer();
            int port = analyzer.Start(args.Length > 0 ? int.Parse(args[0]) : 5025);
            Console.WriteLine($"Analyzer stand-in listening on 127.0.0.1:{port}");
            Console.ReadLine();
            analyzer.Stop();
        }
    }

    public class Analyzer
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly SortedDictionary<int, Channel> _Channels = new SortedDictionary<int, Channel>();
        private TcpListener _Listener;
        private bool _BigEndian = true;

        /// <summary>
        /// The calibration kits, numbered from 1 in this order, with their connector type.
        /// </summary>
        private static readonly (string Name, string Connector)[] Kits = { ("85033E", "PC 3.5"), ("85032F", "N 50 Ohm"), ("85052D", "PC 3.5") };

        /// <summary>
        /// The ZND asks for 64-bit reals by name (FORMat:DATA REAL,64); a connection that does is
        /// answered in the ZND's units, where the reference position is a percentage, not divisions.
        /// </summary>
        private class Connection
        {
            public bool Znd;
        }

        private class Channel
        {
            public double Start = 1e9, Stop = 2e9, IFBW = 30000, Power = 0;
            public int Points = 201;
            public bool Segmented;
            public List<double[]> Segments = new List<double[]>();
            public List<TraceState> Traces = new List<TraceState>();
            public TraceState Selected;
            public int Kit = 1;
            public HashSet<string> Measured = new HashSet<string>();
            public string Method, Correction;
            public bool CorrectionOn;

            public double[] Axis()
            {
                var sweeps = Segmented && Segments.Any() ? Segments : new List<double[]> { new[] { Start, Stop, Points } };
                return sweeps.SelectMany(s => Enumerable.Range(0, (int)s[2]).Select(i => s[2] > 1 ? s[0] + i * (s[1] - s[0]) / (s[2] - 1) : s[0])).ToArray();
            }
        }

        private class TraceState
        {
            public string Name, Param = "S11", Format = "LogMag";
            public double PDiv = 10, RLev = 0, RPos = 5;
            public bool[] MarkerOn = new bool[9];
            public double[] MarkerX = new double[9];
        }

        public Analyzer()
        {
            var first = _GetChannel(1);
            first.Traces.AddRange(new[] { "S11", "S21", "S12", "S22" }.Select(x => new TraceState() { Param = x }));
            first.Selected = first.Traces[0];
        }

        /// <summary>
        /// Listens on 127.0.0.1 at that port (0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
            new Thread(_AcceptLoop) { IsBackground = true }.Start();
            return ((IPEndPoint)_Listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _Listener.Stop();
        }

        private void _AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _Listener.AcceptTcpClient();
                    new Thread(() => _Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void _Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var connection = new Connection();
                try
                {
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        foreach (var command in line.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                        {
                            byte[] reply = null;
                            lock (_Channels)
                            {
                                try
                                {
                                    reply = _Handle(command, connection);
                                }
                                catch (Exception e)
                                {
                                    // An analyzer does not die on a command it cannot parse: it is
                                    // logged and goes unanswered.
                                    Console.Error.WriteLine($"Analyzer stand-in: cannot handle [{command}]: {e.Message}");
                                }
                            }
                            if (reply != null)
                            {
                                stream.Write(reply, 0, reply.Length);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // The station closed the connection.
                }
            }
        }

        private Channel _GetChannel(int id)
        {
            if (!_Channels.TryGetValue(id, out Channel channel))
            {
                _Channels[id] = channel = new Channel();
            }
            return channel;
        }

        private TraceState _GetTrace(Channel channel, int measID)
        {
            while (channel.Traces.Count < measID)
            {
                channel.Traces.Add(new TraceState());
            }
            return channel.Traces[measID - 1];
        }

        /// <summary>
        /// ZND numbers traces across channels in channel order; a trace it did not define is named
        /// Trc and its number.
        /// </summary>
        private List<(int Channel, TraceState Trace, int Number, string Name)> _Numbered()
        {
            int number = 0;
            return _Channels.SelectMany(c => c.Value.Traces.Select(t => (c.Key, t, ++number, t.Name ?? "Trc" + number))).ToList();
        }

        private (int Channel, TraceState Trace, int Number, string Name) _Named(string name)
        {
            return _Numbered().First(x => x.Name.ToUpperInvariant() == _Unquote(name).ToUpperInvariant());
        }

        private static string _Unquote(string text)
        {
            return text.Trim().Trim('\'', '"');
        }

        /// <summary>
        /// A standard measured, named as the E5071C names it, with its ports in ascending order:
        /// OPEN1, THRU1,2.
        /// </summary>
        private static string _Standard(string kind, IEnumerable<string> ports)
        {
            kind = kind.ToUpperInvariant() == "MATCH" ? "LOAD" : kind.ToUpperInvariant() == "THROUGH" ? "THRU" : kind.ToUpperInvariant();
            return kind + string.Join(",", ports.Select(x => int.Parse(x, Inv)).OrderBy(x => x));
        }

        /// <summary>
        /// A calibration kind and its ports as the E5071C reports them: SOLT2,1,2 (full n-port) or
        /// THRU,1,2 (response thru).
        /// </summary>
        private static string _Calibration(string kind, IEnumerable<string> ports)
        {
            var list = ports.Select(x => int.Parse(x, Inv)).Distinct().OrderBy(x => x).ToList();
            if (list.Count == 0 || list.Any(x => x < 1 || x > 4) || (kind == "THRU" ? list.Count != 2 : kind != "SOLT" + list.Count))
            {
                throw new ArgumentException($"{kind} does not take ports {string.Join(",", ports)}");
            }
            return kind + "," + string.Join(",", list);
        }

        /// <summary>
        /// Computes the calibration chosen from the standards measured and turns it on; one that
        /// lacks a standard is refused.
        /// </summary>
        private static void _Save(Channel channel)
        {
            var ports = channel.Method?.Split(',').Skip(1).ToList() ?? throw new InvalidOperationException("no calibration chosen");
            var pairs = ports.SelectMany((a, i) => ports.Skip(i + 1).Select(b => _Standard("THRU", new[] { a, b })));
            var needed = channel.Method.StartsWith("THRU") ? pairs : ports.SelectMany(p => new[] { "OPEN", "SHORT", "LOAD" }.Select(x => _Standard(x, new[] { p }))).Concat(pairs);
            var missing = needed.Where(x => !channel.Measured.Contains(x)).ToList();
            if (missing.Any())
            {
                throw new InvalidOperationException("standards not measured: " + string.Join(" ", missing));
            }
            _Correct(channel, channel.Method);
        }

        private static void _Correct(Channel channel, string calibration)
        {
            channel.Correction = calibration;
            channel.CorrectionOn = true;
            channel.Measured.Clear();
        }

        /// <summary>
        /// Handles one command; a query gives its reply line or block, a set command null.
        /// </summary>
        private byte[] _Handle(string command, Connection connection)
        {
            var space = command.IndexOf(' ');
            var header = (space < 0 ? command : command.Substring(0, space)).TrimStart(':').ToUpperInvariant();
            var arg = space < 0 ? "" : command.Substring(space + 1).Trim();
            var query = header.EndsWith("?");
            Match m;

            if (header == "*OPC?")
            {
                return _Line("1");
            }
            if (header == "FORMAT:BORDER")
            {
                _BigEndian = arg.ToUpperInvariant().StartsWith("NORM");
                return null;
            }
            if (header == "FORMAT:DATA")
            {
                // Whatever data format is sent here only sets the ZND flag for this connection;
                // blocks are always 64-bit binary reals. The analyzers instead answer in ASCII
                // text after FORMAT:DATA ASCII.
                connection.Znd = arg.Replace(" ", "").ToUpperInvariant() == "REAL,64";
                return null;
            }
            if ((m = Regex.Match(header, @"^(SENSE|SOURCE)(\d*):(FREQUENCY:START|FREQUENCY:STOP|SWEEP:POINTS|BANDWIDTH:RESOLUTION|POWER|SWEEP:TYPE|SEGMENT:DATA)\??$")).Success)
            {
                return _Sweep(_GetChannel(_Id(m.Groups[2])), m.Groups[3].Value, query, arg);
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER:COUNT\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                if (query)
                {
                    return _Line(channel.Traces.Count.ToString(Inv));
                }
                int count = int.Parse(arg, Inv);
                _GetTrace(channel, count);
                channel.Traces.RemoveRange(count, channel.Traces.Count - count);
                return null;
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER(\d+):DEFINE\??$")).Success)
            {
                var trace = _GetTrace(_GetChannel(_Id(m.Groups[1])), _Id(m.Groups[2]));
                return query ? _Line(trace.Param) : _Set(() => trace.Param = arg.Trim('\'', '"').ToUpperInvariant());
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):TRACE(\d+):FORMAT\??$")).Success)
            {
                var trace = _GetTrace(_GetChannel(_Id(m.Groups[1])), _Id(m.Groups[2]));
                return query ? _Line(trace.Format) : _Set(() => trace.Format = arg);
            }
            if ((m = Regex.Match(header, @"^DISPLAY:WINDOW(\d*):TRACE(\d+):Y:SCALE:(PDIVISION|RLEVEL|RPOSITION)\??$")).Success)
            {
                return _Scale(_GetTrace(_GetChannel(_Id(m.Groups[1])), _Id(m.Groups[2])), m.Groups[3].Value, query, arg, connection.Znd);
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):TRACE(\d+):MARKER(\d):(STATE|X)\??$")).Success)
            {
                return _Marker(_GetTrace(_GetChannel(_Id(m.Groups[1])), _Id(m.Groups[2])), _Id(m.Groups[3]), m.Groups[4].Value, query, arg);
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):TRACE\d*:DATA:XAXIS\?$")).Success)
            {
                return _Block(_GetChannel(_Id(m.Groups[1])).Axis());
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):TRACE:DATA:MSDATA\?$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                var ids = arg.Trim('"', '\'').Split(',').Select(x => int.Parse(x, Inv));
                return _Block(ids.SelectMany(x => _Data(channel, _GetTrace(channel, x))).ToArray());
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):TRACE(\d+):DATA:SDATA\?$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                return _Block(_Data(channel, _GetTrace(channel, _Id(m.Groups[2]))));
            }

            // Calibration, E5071C: kits by number, standards measured, the type chosen, then saved;
            // or an ECal. Its correction type reads as SOLT2,1,2 or THRU,1,2, and NONE when off.
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:CKIT\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                int kit = query ? channel.Kit : int.Parse(arg, Inv);
                return query ? _Line(kit.ToString(Inv)) : _Set(() => channel.Kit = kit >= 1 && kit <= Kits.Length ? kit : throw new ArgumentException($"no kit {kit}"));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:CKIT:LABEL\?$")).Success)
            {
                return _Line($"\"{Kits[_GetChannel(_Id(m.Groups[1])).Kit - 1].Name}\"");
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT(:ACQUIRE)?:(OPEN|SHORT|LOAD|THRU)$")).Success)
            {
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Measured.Add(_Standard(m.Groups[3].Value, arg.Split(','))));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:METHOD:(SOLT\d|THRU)$")).Success)
            {
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Method = _Calibration(m.Groups[2].Value, arg.Split(',')));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:ECAL:(SOLT\d|THRU)$")).Success)
            {
                return _Set(() => _Correct(_GetChannel(_Id(m.Groups[1])), _Calibration(m.Groups[2].Value, arg.Split(','))));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:SAVE(:SELECTED)?$")).Success)
            {
                return _Set(() => _Save(_GetChannel(_Id(m.Groups[1]))));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION(:STATE)?\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                return query ? _Line(channel.Correction != null && channel.CorrectionOn ? "1" : "0") : _Set(() => channel.CorrectionOn = arg.ToUpperInvariant() == "ON" || arg == "1");
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:TYPE\d*\?$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                return _Line(channel.Correction != null && channel.CorrectionOn ? channel.Correction : "NONE");
            }

            // Calibration, ZND: kits by connector type and name, standards acquired, the method
            // defined, then saved; or an automatic calibration over the ports given.
            if (Regex.IsMatch(header, @"^SENSE\d*:CORRECTION:CONNECTION:CATALOG\?$"))
            {
                return _Line("'" + string.Join(",", Kits.Select(x => x.Connector).Distinct()) + "'");
            }
            if (Regex.IsMatch(header, @"^SENSE\d*:CORRECTION:CKIT:CATALOG\?$"))
            {
                return _Line("'" + string.Join(",", Kits.Where(x => arg == "" || x.Connector == _Unquote(arg)).Select(x => x.Name)) + "'");
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:CKIT:SELECT\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                var items = arg.Split(',').Select(_Unquote).ToArray();
                if (query)
                {
                    return _Line(Kits[channel.Kit - 1].Connector == items[0] ? $"'{Kits[channel.Kit - 1].Name}'" : "''");
                }
                int kit = Array.IndexOf(Kits, (items[1], items[0])) + 1;
                return _Set(() => channel.Kit = kit > 0 ? kit : throw new ArgumentException($"no kit {arg}"));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:ACQUIRE:SELECTED$")).Success)
            {
                var items = arg.Split(',').Select(x => x.Trim()).ToArray();
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Measured.Add(_Standard(items[0], items.Skip(1))));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:METHOD:DEFINE$")).Success)
            {
                var items = arg.Split(',').Select(x => x.Trim().ToUpperInvariant()).ToArray();
                var kind = items[1].StartsWith("FTRA") ? "THRU" : items[1].StartsWith("FOP") ? "SOLT1" : items[1] == "TOSM" ? "SOLT" + (items.Length - 2) : items[1];
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Method = _Calibration(kind, items.Skip(2)));
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):CORRECTION:COLLECT:AUTO$")).Success)
            {
                var ports = arg.Split(',').Skip(1).ToArray();
                return _Set(() => _Correct(_GetChannel(_Id(m.Groups[1])), _Calibration("SOLT" + ports.Length, ports)));
            }

            // The ZND dialect: traces named and selected, catalogs of number and name.
            if ((m = Regex.Match(header, @"^CONFIGURE:CHANNEL(\d*):TRACE:CATALOG\?$")).Success)
            {
                int id = _Id(m.Groups[1]);
                return _Line("'" + string.Join(",", _Numbered().Where(x => x.Channel == id).Select(x => $"{x.Number},{x.Name}")) + "'");
            }
            if ((m = Regex.Match(header, @"^CONFIGURE:TRACE(\d+):NAME\?$")).Success)
            {
                int number = _Id(m.Groups[1]);
                return _Line($"'{_Numbered().FirstOrDefault(x => x.Number == number).Name}'");
            }
            if (header == "CONFIGURE:TRACE:WINDOW?")
            {
                return _Line(_Named(arg).Channel.ToString(Inv));
            }
            if ((m = Regex.Match(header, @"^DISPLAY:WINDOW(\d*):TRACE:CATALOG\?$")).Success)
            {
                int id = _Id(m.Groups[1]);
                _GetChannel(id);
                return _Line("'" + string.Join(",", _Numbered().Where(x => x.Channel == id).Select((x, i) => $"{i + 1},{x.Name}")) + "'");
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER:SELECT$")).Success)
            {
                _GetChannel(_Id(m.Groups[1])).Selected = _Named(arg).Trace;
                return null;
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER:MEASURE\?$")).Success)
            {
                return _Line($"'{_Named(arg).Trace.Param}'");
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):FORMAT\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                return query ? _Line(channel.Selected?.Format ?? "") : _Set(() => channel.Selected.Format = arg);
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER:SDEFINE$")).Success)
            {
                var items = arg.Split(',').Select(_Unquote).ToArray();
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Traces.Add(new TraceState() { Name = items[0], Param = items[1].ToUpperInvariant() }));
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):PARAMETER:DELETE:CALL$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                channel.Traces.Clear();
                channel.Selected = null;
                return null;
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):SEGMENT:DELETE:ALL$")).Success)
            {
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Segments.Clear());
            }
            if ((m = Regex.Match(header, @"^SENSE(\d*):SEGMENT(\d+):INSERT$")).Success)
            {
                // Start, stop, points, power, time, (unused), bandwidth.
                var values = arg.Split(',').Select(x => double.Parse(x, Inv)).ToArray();
                return _Set(() => _GetChannel(_Id(m.Groups[1])).Segments.Insert(_Id(m.Groups[2]) - 1, values.Take(3).ToArray()));
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):MARKER(\d):(STATE|X)\??$")).Success)
            {
                var channel = _GetChannel(_Id(m.Groups[1]));
                return _Marker(channel.Selected ?? _GetTrace(channel, 1), _Id(m.Groups[2]), m.Groups[3].Value, query, arg);
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):DATA:TRACE\?$")).Success)
            {
                var named = _Named(arg.Split(',')[0]);
                return _Block(_Data(_GetChannel(named.Channel), named.Trace));
            }
            if ((m = Regex.Match(header, @"^CALCULATE(\d*):DATA:STIMULUS\?$")).Success)
            {
                return _Block(_GetChannel(_Id(m.Groups[1])).Axis());
            }

            if (query)
            {
                Console.Error.WriteLine($"Analyzer stand-in: no answer to [{command}]");
            }
            return null;
        }

        private byte[] _Sweep(Channel channel, string what, bool query, string arg)
        {
            if (what == "SWEEP:TYPE")
            {
                return query ? _Line(channel.Segmented ? "SEGM" : "LIN") : _Set(() => channel.Segmented = arg.ToUpperInvariant().StartsWith("SEGM"));
            }
            if (what == "SEGMENT:DATA")
            {
                // buf, stimulus mode, IFBW on, power on, delay on, time on, count, then per segment
                // start, stop, points and the values switched on.
                var values = arg.Split(',').Select(x => double.Parse(x, Inv)).ToArray();
                int size = 3 + (int)(values[2] + values[3] + values[4] + values[5]);
                channel.Segments = Enumerable.Range(0, (int)values[6]).Select(i => values.Skip(7 + i * size).Take(3).ToArray()).ToList();
                return null;
            }
            if (query)
            {
                var value = what == "FREQUENCY:START" ? channel.Start : what == "FREQUENCY:STOP" ? channel.Stop
                    : what == "SWEEP:POINTS" ? channel.Points : what == "POWER" ? channel.Power : channel.IFBW;
                return _Line(value.ToString("R", Inv));
            }
            double number = double.Parse(arg, Inv);
            switch (what)
            {
                case "FREQUENCY:START": channel.Start = number; break;
                case "FREQUENCY:STOP": channel.Stop = number; break;
                case "SWEEP:POINTS": channel.Points = (int)number; break;
                case "POWER": channel.Power = number; break;
                default: channel.IFBW = number; break;
            }
            return null;
        }

        /// <summary>
        /// The reference position is kept in divisions; the ZND gives it in percent, ten to a division.
        /// </summary>
        private byte[] _Scale(TraceState trace, string what, bool query, string arg, bool znd)
        {
            double unit = znd && what == "RPOSITION" ? 10 : 1;
            if (query)
            {
                return _Line((what == "PDIVISION" ? trace.PDiv : what == "RLEVEL" ? trace.RLev : trace.RPos * unit).ToString("R", Inv));
            }
            double number = double.Parse(arg, Inv);
            switch (what)
            {
                case "PDIVISION": trace.PDiv = number; break;
                case "RLEVEL": trace.RLev = number; break;
                default: trace.RPos = number / unit; break;
            }
            return null;
        }

        private byte[] _Marker(TraceState trace, int id, string what, bool query, string arg)
        {
            if (what == "STATE")
            {
                return query ? _Line(trace.MarkerOn[id - 1] ? "1" : "0") : _Set(() => trace.MarkerOn[id - 1] = arg.ToUpperInvariant() == "ON" || arg == "1");
            }
            return query ? _Line(trace.MarkerX[id - 1].ToString("R", Inv)) : _Set(() => trace.MarkerX[id - 1] = double.Parse(arg, Inv));
        }

        /// <summary>
        /// One resonator centred in the sweep, a quarter of the span wide: S21 and S12 pass the
        /// centre, S11 and S22 reflect outside it. Values are real, imaginary per point.
        /// </summary>
        private static double[] _Data(Channel channel, TraceState trace)
        {
            var axis = channel.Axis();
            double centre = (axis.Min() + axis.Max()) / 2, width = Math.Max((axis.Max() - axis.Min()) / 4, 1);
            return axis.SelectMany(f =>
            {
                var detune = new Complex(1, 2 * (f - centre) / width);
                var s = trace.Param == "S21" || trace.Param == "S12" ? 0.98 / detune : (detune - 0.9) / detune;
                return new[] { s.Real, s.Imaginary };
            }).ToArray();
        }

        private byte[] _Block(double[] values)
        {
            var bytes = values.SelectMany(v =>
            {
                var b = BitConverter.GetBytes(v);
                if (_BigEndian == BitConverter.IsLittleEndian)
                {
                    Array.Reverse(b);
                }
                return b;
            }).ToArray();
            var length = bytes.Length.ToString(Inv);
            return Encoding.ASCII.GetBytes($"#{length.Length}{length}").Concat(bytes).Concat(new[] { (byte)'\n' }).ToArray();
        }

        private static byte[] _Line(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\n");
        }

        private static byte[] _Set(Action set)
        {
            set();
            return null;
        }

        private static int _Id(Group group)
        {
            return group.Value.Length == 0 ? 1 : int.Parse(group.Value, Inv);
        }
    }
}
