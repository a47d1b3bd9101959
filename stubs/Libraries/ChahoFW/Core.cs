// Stand-in for ChahoFW, the station framework (not served by any registry): the property-change
// base, the logger, the background dispatcher thread, XML settings files and small extensions.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace ChahoFW
{
    /// <summary>
    /// Marks a property whose value is kept by NotifyPropertyChangedObject.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ChahoPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Keeps property values per instance under the calling member's name and raises
    /// PropertyChanged when one changes.
    /// </summary>
    public class NotifyPropertyChangedObject : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T GetPropertyValue<T>([CallerMemberName] string name = null)
        {
            lock (_Values)
            {
                return _Values.TryGetValue(name, out object value) ? (T)value : default(T);
            }
        }

        /// <summary>
        /// Returns true only when the stored value changed; an unset value counts as default(T).
        /// Values are compared as objects, so a null array loads no element type (WPF's, on Mono).
        /// </summary>
        protected bool SetPropertyValue<T>(T value, [CallerMemberName] string name = null)
        {
            lock (_Values)
            {
                if (Equals(GetPropertyValue<T>(name), value))
                {
                    return false;
                }
                _Values[name] = value;
            }
            NotifyPropertyChanged(name);
            return true;
        }

        protected void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Writes one line per entry to standard error, with time and level.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string text, Exception e = null) => _Write("DEBUG", text, e);

        public static void Info(string text, Exception e = null) => _Write("INFO", text, e);

        public static void Error(string text, Exception e = null) => _Write("ERROR", text, e);

        private static void _Write(string level, string text, Exception e)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}";
            Console.Error.WriteLine(e == null ? line : $"{line} {e.GetType().Name}: {e.Message}".Replace('\n', ' '));
        }
    }

    /// <summary>
    /// A background thread running a dispatcher loop, so timers and invokes can target it.
    /// </summary>
    public class BackgroundWorker
    {
        private Thread _Thread;
        private DispatcherFrame _Frame;

        public string ThreadName { get; set; }

        public Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// Returns once the new thread's dispatcher is set. The loop runs a frame of its own, as
        /// Dispatcher.Run does, since Mono's Run shares one frame among all threads.
        /// </summary>
        public void StartBackgroundTask()
        {
            var ready = new ManualResetEventSlim();
            _Frame = new DispatcherFrame();
            _Thread = new Thread(() =>
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(_Frame);
            })
            {
                IsBackground = true,
                Name = ThreadName,
            };
            _Thread.Start();
            ready.Wait();
        }

        /// <summary>
        /// Shuts the dispatcher loop down and joins the thread.
        /// </summary>
        public void TermBackgroundTask()
        {
            var frame = _Frame;
            Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
            _Thread?.Join();
            _Thread = null;
            Dispatcher = null;
        }
    }

    public static class Extensions
    {
        public static string ToOnOff(this bool value)
        {
            return value ? "ON" : "OFF";
        }

        /// <summary>
        /// Invokes the public method of that name and parameter types, and returns its result.
        /// </summary>
        public static object CallMethod(this object target, string name, Type[] parameterTypes, params object[] args)
        {
            return target.GetType().GetMethod(name, parameterTypes).Invoke(target, args);
        }
    }

    public static class FileExtensions
    {
        /// <summary>
        /// Hex MD5 of the file's bytes; "" when path is not a readable file.
        /// </summary>
        public static string GetFileMD5(string path)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// A point of a 2D chart; the station only names it.
    /// </summary>
    public class Coord2D
    {
    }
}

namespace ChahoFW.Xml
{
    public static class Helper
    {
        public static void XmlSerializeToFile(object value, string path)
        {
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            }
        }

        public static T XmlDeserializeFromFile<T>(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
