using System;
using System.IO;
using System.Linq;
using Xunit;
using static CALRAZO.Tests.Files;

namespace CALRAZO.Tests
{
    /// <summary>
    /// One station started as the program starts it, from &lt;station&gt;/bin with no Config folder and
    /// units A (Screws, Limit, Marker), B (no Marker sheet) and C (no workbook).
    /// </summary>
    public class StationFixture : IDisposable
    {
        private readonly string _OldDirectory = Environment.CurrentDirectory;

        public string Root { get; } = NewFolder();

        public string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

        public StationFixture()
        {
            UnitWorkbook(Path("Units", "A", "A.xlsx"), 3, true);
            UnitWorkbook(Path("Units", "B", "B.xlsx"), 1, false);
            Directory.CreateDirectory(Path("Units", "C"));
            Directory.CreateDirectory(Path("bin"));
            Environment.CurrentDirectory = Path("bin");
            IoC.LaunchSystem();
            IoC.InitSystem();
        }

        /// <summary>
        /// Screws S1.. alternate between channels CH1 and CH2; one limit and, with markers, one marker.
        /// </summary>
        public static void UnitWorkbook(string path, int screws, bool markers)
        {
            var rows = new object[screws + 1][];
            rows[0] = Row("ID", "Channel", "X", "Y", "Z", "Alias", "Min", "Max", "MinT", "MaxT");
            for (int i = 1; i <= screws; i++)
            {
                rows[i] = Row("S" + i, i % 2 == 1 ? "CH1" : "CH2", i, 0, 0, "FQ" + i, -1, 1, -0.2, 0.2);
            }
            var sheets = new[]
            {
                ("Screws", rows),
                ("Limit", new[] { Row("Channel", "Param", "Type", "StartX", "StopX", "StartY", "StopY"), Row(null, "S11", "UPPER", 1000, 2000, -10, -10) }),
                ("Marker", new[] { Row("Channel", "Param", "X", "Min", "Max"), Row("CH1", "S21", 1500, -1, 0) }),
            };
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            Workbook(path, markers ? sheets : sheets.Take(2).ToArray());
        }

        public void Dispose()
        {
            IoC.TermSystem();
            IoC.ShutdownSystem();
            Environment.CurrentDirectory = _OldDirectory;
        }
    }

    [CollectionDefinition("Station")]
    public class StationCollection : ICollectionFixture<StationFixture>
    {
    }
}
