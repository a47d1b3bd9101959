// Stand-in for Ivi.Visa and Keysight.Visa (VISA I/O, not served by any registry): message-based
// sessions over TCP. TCPIP[n]::<host>::<port>::SOCKET opens that port; TCPIP[n]::<host>::INSTR
// uses port 5025 (raw SCPI in place of VXI-11).
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Ivi.Visa;

namespace Ivi.Visa
{
    public interface IMessageBasedSession : IDisposable
    {
        /// <summary>
        /// Read timeout; a read that times out throws.
        /// </summary>
        int TimeoutMilliseconds { get; set; }

        IMessageBasedFormattedIO FormattedIO { get; }

        void Clear();
    }

    public interface IMessageBasedFormattedIO
    {
        void WriteLine(string text);

        string ReadLine();

        /// <summary>
        /// An IEEE 488.2 definite-length block of 8-byte big-endian doubles.
        /// </summary>
        double[] ReadLineBinaryBlockOfDouble();

        byte[] ReadLineBinaryBlockOfByte();
    }
}

namespace Keysight.Visa
{
    public class ResourceManager
    {
        /// <summary>
        /// Returns the session already typed as IMessageBasedSession, whereas the IVI.NET resource
        /// manager's Open returns IVisaSession, which callers must cast.
        /// </summary>
        public IMessageBasedSession Open(string resource)
        {
            var parts = resource.Split(new[] { "::" }, StringSplitOptions.None);
            if (!parts[0].ToUpperInvariant().StartsWith("TCPIP") || parts.Length < 3)
            {
                throw new ArgumentException($"Unsupported resource [{resource}]");
            }
            var kind = parts.Last().ToUpperInvariant();
            if (kind == "SOCKET" && parts.Length == 4)
            {
                return new TcpSession(parts[1], int.Parse(parts[2]));
            }
            if (kind == "INSTR")
            {
                return new TcpSession(parts[1], 5025);
            }
            throw new ArgumentException($"Unsupported resource [{resource}]");
        }
    }

    internal class TcpSession : IMessageBasedSession, IMessageBasedFormattedIO
    {
        private readonly TcpClient _Client;
        private readonly NetworkStream _Stream;
        private readonly BufferedStream _Reader;

        public TcpSession(string host, int port)
        {
            _Client = new TcpClient(host, port);
            _Stream = _Client.GetStream();
            _Reader = new BufferedStream(_Stream);
        }

        public int TimeoutMilliseconds
        {
            get { return _Stream.ReadTimeout; }
            set { _Stream.ReadTimeout = value; }
        }

        public IMessageBasedFormattedIO FormattedIO => this;

        /// <summary>
        /// Drops whatever the instrument sent and was not read.
        /// </summary>
        public void Clear()
        {
            var buffer = new byte[4096];
            while (_Client.Available > 0)
            {
                _Reader.Read(buffer, 0, buffer.Length);
            }
        }

        public void Dispose()
        {
            _Client.Close();
        }

        public void WriteLine(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\n");
            _Stream.Write(bytes, 0, bytes.Length);
        }

        public string ReadLine()
        {
            var line = new StringBuilder();
            for (int b = _ReadByte(); b != '\n'; b = _ReadByte())
            {
                line.Append((char)b);
            }
            return line.ToString();
        }

        public double[] ReadLineBinaryBlockOfDouble()
        {
            var bytes = ReadLineBinaryBlockOfByte();
            return Enumerable.Range(0, bytes.Length / 8).Select(i =>
            {
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes, 8 * i, 8);
                }
                return BitConverter.ToDouble(bytes, 8 * i);
            }).ToArray();
        }

        /// <summary>
        /// Reads #&lt;n&gt;&lt;length&gt;&lt;bytes&gt; and the newline after it.
        /// </summary>
        public byte[] ReadLineBinaryBlockOfByte()
        {
            if (_ReadByte() != '#')
            {
                throw new IOException("Not a binary block");
            }
            var digits = _ReadByte() - '0';
            var length = int.Parse(Encoding.ASCII.GetString(_ReadBytes(digits)));
            var bytes = _ReadBytes(length);
            ReadLine();
            return bytes;
        }

        private byte[] _ReadBytes(int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
            {
                var size = _Reader.Read(bytes, read, count - read);
                if (size <= 0)
                {
                    throw new IOException("Connection closed");
                }
                read += size;
            }
            return bytes;
        }

        private int _ReadByte()
        {
            return _ReadBytes(1)[0];
        }
    }
}
