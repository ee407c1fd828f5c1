using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the small input files the tests decode, each test in a folder of its own.
/// </summary>
static class TestFiles
{
    public static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "telemetry-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir + Path.DirectorySeparatorChar;
    }

    public static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text, Cp1251);
        return path;
    }

    public static string Write(string dir, string name, byte[] data)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static string[] Lines(string path)
    {
        return File.ReadAllLines(path, Cp1251);
    }

    /// <summary>
    /// A .tfd: vars as (name, size, type, coefficient, show, comment), arrays as number and words
    /// (number, name, beg, qntt, var_beg).
    /// </summary>
    public static string Tfd(string dir, (string name, int size, string type, double coeff, string show, string comment)[] vars,
        params (int number, (int number, string name, int beg, int qntt, int var_beg)[] words)[] arrays)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Telemetry_data_file>\n<Variable_Description>\n");
        foreach (var v in vars)
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<VAR name=\"{0}\" size=\"{1}\" type=\"{2}\" coefficient=\"{3}\" show=\"{4}\" comment=\"{5}\"/>\n", v.name, v.size, v.type, v.coeff, v.show, v.comment);
        sb.Append("</Variable_Description>\n<Arrays_Description>\n");
        foreach (var a in arrays)
        {
            sb.AppendFormat("<ARR Number=\"{0}\">\n", a.number);
            foreach (var w in a.words)
                sb.AppendFormat("<WRD Number=\"{0}\" name=\"{1}\" beg=\"{2}\" qntt=\"{3}\" var_beg=\"{4}\"/>\n", w.number, w.name, w.beg, w.qntt, w.var_beg);
            sb.Append("</ARR>\n");
        }
        sb.Append("</Arrays_Description>\n</Telemetry_data_file>\n");
        var path = Path.Combine(dir, "t.tfd");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// An .erfd: the body of DigitalSet, e.g. &lt;Var origName="FL"&gt;&lt;Bit index="0" signalName="Готов"/&gt;&lt;/Var&gt;.
    /// </summary>
    public static string Erfd(string dir, string digital_set)
    {
        var path = Path.Combine(dir, "t.erfd");
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ReportFormatDescr><Vars><DigitalSet>" + digital_set + "</DigitalSet></Vars></ReportFormatDescr>", Encoding.UTF8);
        return path;
    }

    public static byte[] Words(IEnumerable<uint> words)
    {
        return words.SelectMany(BitConverter.GetBytes).ToArray();
    }

    /// <summary>
    /// The CSV lines after the header, split at ';' with the quotes removed.
    /// </summary>
    public static List<string[]> Csv(string path)
    {
        return Lines(path).Skip(1).Select(l => l.Split(';').Select(f => f.Trim().Trim('"')).ToArray()).ToList();
    }

    /// <summary>
    /// A .bin of 24-byte records: time, ID and value, all doubles.
    /// </summary>
    public static List<(double time, double id, double value)> Bin(string path)
    {
        var b = File.ReadAllBytes(path);
        return Enumerable.Range(0, b.Length / 24).Select(i => (BitConverter.ToDouble(b, i * 24), BitConverter.ToDouble(b, i * 24 + 8), BitConverter.ToDouble(b, i * 24 + 16))).ToList();
    }

    public static double Num(string s)
    {
        return double.Parse(s.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a .tt: the names of its 53-byte headers by ID, and the data records as (ID, time, data).
    /// </summary>
    public static (Dictionary<ushort, string> names, List<(ushort id, float time, byte[] data)> records) ReadTT(string path)
    {
        var b = File.ReadAllBytes(path);
        Assert.Equal("TM2_", Encoding.ASCII.GetString(b, 0, 4));
        int heads = ((int)BitConverter.ToUInt32(b, 4) - 4) / 53;
        var names = new Dictionary<ushort, string>();
        int pos = 8;
        for (int i = 0; i < heads; i++, pos += 53)
            names[BitConverter.ToUInt16(b, pos)] = Encoding.ASCII.GetString(b, pos + 24, b[pos + 23]);
        var records = new List<(ushort, float, byte[])>();
        while (pos < b.Length)
        {
            int len = BitConverter.ToUInt16(b, pos);
            ushort id = BitConverter.ToUInt16(b, pos + 2);
            // Description records carry the ID of the empty-named marker header in this place.
            if (names.ContainsKey(id) && names[id] != "")
                records.Add((id, BitConverter.ToSingle(b, pos + 4), b.Skip(pos + 8).Take(len - 8).ToArray()));
            pos += len;
        }
        return (names, records);
    }
}
