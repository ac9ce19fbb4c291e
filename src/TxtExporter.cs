/*
 * Writes a Sample as a text chromatogram listing. For each compound, in list order, it writes the
 * compound's position, its name as id, a line of times and a line of intensities, each line
 * prefixed with the point count. The whole text is built in memory and written in one call as
 * UTF-8 without a byte-order mark.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LcdTrayConverter
{
    internal static class TxtExporter
    {
        public static void Write(Sample sample, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("chromatogramList:");

            for (int ci = 0; ci < sample.Compounds.Count; ci++)
            {
                var c = sample.Compounds[ci];
                int n = c.Points.Count;

                sb.AppendLine("cvParam:");
                sb.AppendLine($"   index: {ci}");
                sb.AppendLine($"   id: {c.Name}");
                sb.AppendLine("   binaryDataArray:");
                sb.AppendLine("   cvParam: time array, minutes");
                // With no points, the line still reads [0] followed by a space and nothing else.
                sb.Append($"   binary: [{n}] ");
                for (int i = 0; i < n; i++)
                {
                    double t = c.Points[i].X;
                    sb.Append(FormatTime(t));
                    sb.Append(i == n - 1 ? "" : " ");
                }
                sb.AppendLine();

                sb.AppendLine("   binaryDataArray:");
                sb.AppendLine("   cvParam: intensity array, number of detector counts");
                sb.Append($"   binary: [{n}] ");
                for (int i = 0; i < n; i++)
                {
                    // Math.Round's default rounds midpoints to even, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    long v = (long)Math.Round(c.Points[i].Y);
                    sb.Append(v);
                    sb.Append(i == n - 1 ? "" : " ");
                }
                sb.AppendLine();
            }

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        private static string FormatTime(double minutes)
        {
            var inv = CultureInfo.InvariantCulture;
            // Rounded to six decimals first. A value within 1e-9 of an integer prints without
            // decimals (2.0000001 gives 2); others drop trailing zeros (1.2345678 gives 1.234568).
            var r = Math.Round(minutes, 6);
            if (Math.Abs(r - Math.Round(r)) < 1e-9)
                return Math.Round(r).ToString(inv);
            return r.ToString("0.######", inv);
        }
    }
}
