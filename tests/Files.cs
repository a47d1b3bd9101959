using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace CALRAZO.Tests
{
    /// <summary>
    /// Writes the files a station reads: workbooks, Touchstone files and the model module.
    /// </summary>
    internal static class Files
    {
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "calrazo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Each sheet is a name followed by its rows, the first row being the header.
        /// </summary>
        public static void Workbook(string path, params (string Name, object[][] Rows)[] sheets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                foreach (var sheet in sheets)
                {
                    var ws = package.Workbook.Worksheets.Add(sheet.Name);
                    for (int r = 0; r < sheet.Rows.Length; r++)
                    {
                        for (int c = 0; c < sheet.Rows[r].Length; c++)
                        {
                            ws.Cells[r + 1, c + 1].Value = sheet.Rows[r][c];
                        }
                    }
                }
                package.Save();
            }
        }

        public static object[] Row(params object[] cells) => cells;

        /// <summary>
        /// A two-port Touchstone file in MHz and RI, with S(f) given per column S11 S21 S12 S22.
        /// </summary>
        public static void TouchStone(string path, double[] mhz, Func<double, int, System.Numerics.Complex> s)
        {
            var lines = new[] { "! test data", "# MHz S RI R 50" }.Concat(mhz.Select(f =>
                string.Join(" ", new[] { f }.Concat(Enumerable.Range(0, 4).SelectMany(c => new[] { s(f, c).Real, s(f, c).Imaginary }))
                    .Select(x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))));
            File.WriteAllLines(path, lines);
        }

        public static void Module(string unitsFolder)
        {
            var folder = Path.Combine(unitsFolder, "FILTER");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "module", "FILTER.dll"), Path.Combine(folder, "FILTER.dll"), true);
        }
    }
}
