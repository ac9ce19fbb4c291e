/*
 * Holds what is read from one .lcd file for export: a Sample names the file and owns an ordered
 * list of CompoundData, each a named chromatogram of PointD time/intensity pairs. Constructors
 * turn null names and lists into empty ones, so the exporter can use them without null checks.
 */
using System.Collections.Generic;

namespace LcdTrayConverter
{
    // GUI / Service で使う最低限の構造（TXT 出力に必要な形）

    internal sealed class Sample
    {
        public string Name { get; }
        public List<CompoundData> Compounds { get; }

        public Sample(string name, List<CompoundData> compounds)
        {
            Name = name ?? "";
            Compounds = compounds ?? new List<CompoundData>();
        }
    }

    internal sealed class CompoundData
    {
        public string Name { get; }
        public int Id { get; }
        public List<PointD> Points { get; set; } = new();

        public CompoundData(string name, int id)
        {
            Name = name ?? "";
            Id = id;
        }
    }

    internal readonly struct PointD
    {
        public readonly double X; // minutes
        public readonly double Y; // intensity

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
