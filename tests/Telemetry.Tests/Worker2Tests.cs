/*
 * Runs worker2's DecodedTMI end to end. Helpers build PM and RS MCIs word by word, pack them into
 * 512-byte frames with good or bad checksums, and write a matching INI template; Batch then sets
 * the static Settings and calls Work. Each test reads back the files that Work wrote. The tests
 * cover protocol modes 1 to 8 (text lists, merge-sorted lists, tables, binary records, statistics
 * and hex dumps), the two sort passes, a CSV template and the settings window. Settings is static
 * and shared, so each test sets what it needs before Work, and the last test puts the delimiter
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using worker2;
using Xunit;

/// <summary>
/// worker2: DecodedTMI set up as Program.2 sets it up from the batch command line, and the
/// paths that only the window takes.
/// </summary>
public class Worker2Tests
{
    /// <summary>
    /// In bits 100000 is 0x186A0, which the helpers split into 12 high, 6 middle and 12 low bits.
    /// </summary>
    const uint Bshv = 100000;     // 02.01.00 03:46:40 from 2000-01-01

    /// <summary>
    /// A PM MCI: ten triplets of time, parameter number and value.
    /// </summary>
    static ushort[] PM(uint bshv, params (int pnum, int takt, ushort value)[] e)
    {
        // SD[0] is followed by ten triplets at SD[1..30]. Triplets not given stay parameter 0 with
        // value 0, and the statistics count these as ПМ №0.
        var sd = new ushort[31];
        // SD[0] holds time bits 18-29, which for 100000 is 0.
        sd[0] = (ushort)((bshv >> 18) & 0xFFF);
        for (int i = 0; i < 10; i++)
        {
            var (pnum, takt, value) = i < e.Length ? e[i] : (0, 0, (ushort)0);
            // Word 1 of a triplet puts the low 12 time bits above a 4-bit takt, and the protocol
            // reads the takt as tenths of a second: 0x6A0 with takt 2 gives 0x6A02 and prints
            // 40,200. A takt above 15 would spill into the time bits.
            sd[3 * i + 1] = (ushort)(((bshv & 0xFFF) << 4) | (uint)takt);
            // Word 2 puts the parameter number from bit 7 up over time bits 12-17 (24 for 100000).
            // Bit 6 stays clear, which tells PM from RS; parameter 5 at 100000 gives 5*128+24 =
            // 664.
            sd[3 * i + 2] = (ushort)((pnum << 7) | (int)((bshv >> 12) & 0x3F));
            sd[3 * i + 3] = value;
        }
        return sd;
    }

    /// <summary>
    /// An RS MCI (SD[2] bit 6 set) of the given type and number, its data from SD[3].
    /// </summary>
    static ushort[] RS(uint bshv, int type, int num, int takt, params ushort[] data)
    {
        // One header triplet sits at SD[0..2] and at most 28 data words at SD[3..30]; longer data
        // makes CopyTo throw.
        var sd = new ushort[31];
        sd[0] = (ushort)((bshv >> 18) & 0xFFF);
        sd[1] = (ushort)(((bshv & 0xFFF) << 4) | (uint)takt);
        // The number goes above bit 10, the type in bits 7-9, then the RS flag 0x40 and time bits
        // 12-17. Type 1, number 3 at 100001 gives 3072+128+64+24 = 3288.
        sd[2] = (ushort)((num << 10) | (type << 7) | 0x40 | (int)((bshv >> 12) & 0x3F));
        data.CopyTo(sd, 3);
        return sd;
    }

    /// <summary>
    /// 512-byte frames of seven MCIs each; an MCI is good when DKS + sum SD = 0x5555, and the
    /// frames are padded with bad empty MCIs.
    /// </summary>
    static byte[] Kdr(params (ushort[] sd, bool good)[] mcis)
    {
        var bytes = new List<byte>();
        // The loop steps seven MCIs per frame, and the f == 0 test still writes one padding frame
        // when no MCI is given.
        for (int f = 0; f < mcis.Length || f == 0; f += 7)
        {
            // Eight leading bytes, seven 66-byte MCIs (a word 1, 31 SD words and the DKS) and 42
            // trailing bytes make 8 + 462 + 42 = 512.
            bytes.AddRange(new byte[8]);
            for (int m = f; m < f + 7; m++)
            {
                var (sd, good) = m < mcis.Length ? mcis[m] : (new ushort[31], false);
                // The sum is taken as int and the difference wraps when cast. So DKS plus the sum
                // equals 0x5555 modulo 65536 for a good MCI and is one more for a bad one; padding
                // MCIs are bad.
                var dks = (ushort)(0x5555 - sd.Sum(x => x) + (good ? 0 : 1));
                bytes.AddRange(BitConverter.GetBytes((ushort)1));
                foreach (var w in sd) bytes.AddRange(BitConverter.GetBytes(w));
                bytes.AddRange(BitConverter.GetBytes(dks));
            }
            bytes.AddRange(new byte[42]);
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// P5 is an unsigned PM word printed in decimal. P6 is a signed PM word printed as value /
    /// Scale + AddValue in float. R3 is the RS word two bytes past SD[3], printed in hex.
    /// </summary>
    const string Sbl =
        "[Param1]\nNumberMas=5\nTypeMas=1\nOffset=0\nName=P5\nComment=Параметр 5\nTypePar=4\nOutputFmt=3\nScale=1\nAddValue=0\nMask=65535\nShift=0\n" +
        "[Param2]\nNumberMas=6\nTypeMas=1\nOffset=0\nName=P6\nComment=Знаковый\nTypePar=5\nOutputFmt=4\nScale=2\nAddValue=1\nMask=-1\nShift=0\n" +
        "[Param3]\nNumberMas=3\nTypeMas=3\nOffset=2\nName=R3\nComment=РС слово 1\nTypePar=4\nOutputFmt=0\nScale=1\nAddValue=0\nMask=65535\nShift=0\n";

    /// <summary>
    /// P5 at 40.0, 40.1, 40.2 (100, 100, 101), P6 = 0xFFFF at 40.2, R3 = 2 at 41.5; a bad MCI.
    /// </summary>
    static byte[] Telemetry()
    {
        // P6's 0xFFFF reads as -1, and -1 / 2 + 1 = 0.5. R3 at Offset 2 takes the second data
        // word, 2, not 0x1234. The bad third MCI must appear in no decoded output.
        return Kdr((PM(Bshv, (5, 0, 100), (5, 1, 100), (5, 2, 101), (6, 2, 0xFFFF)), true),
                   (RS(Bshv + 1, 1, 3, 5, 0x1234, 2), true),
                   (PM(Bshv + 2, (5, 0, 999)), false));
    }

    /// <summary>
    /// Sets DecodedTMI up as Program.2 does for `worker2.exe KDR TEMPLATE OUT PROT TIME EQUAL VALUE TEMP_DIR`.
    /// </summary>
    static DecodedTMI Batch(string dir, byte[] kdr, int prot, int time = 1, int equal = 2, int value = 2, string out_name = "out.txt", string sbl = Sbl, int buffers = 0, string sbl_file = null)
    {
        var tmi = new DecodedTMI();
        tmi.KDRFilename = TestFiles.Write(dir, "t.kdr", kdr);
        Settings.PROT_MODE = prot;
        // Modes 6 to 8 run with no template; every other mode opens one, and a given sbl_file
        // takes the place of the written one.
        if (prot < 6 || prot > 8)
            tmi.OpenShablon(sbl_file ?? TestFiles.Write(dir, "t.sbl", sbl), SHABLON_MODE.INI);
        tmi.OutTXTFileName = Path.Combine(dir, out_name);
        Settings.TIME_MODE = time;
        Settings.EQUAL_REPEAT_MODE = equal;
        Settings.VALUE_REPEAT_MODE = value;
        Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE = true;
        // Temporary sort files go under tmp in the test directory, and Prot2 checks that this
        // folder is left empty.
        Settings.TEMP_DIR = Path.Combine(dir, "tmp") + Path.DirectorySeparatorChar;
        Settings.NUM_OF_FILE_BUF = buffers;
        Settings.REPORT_PARAM_NAME_ALIGN = 3;
        Settings.TableColumnDelimeter = ";";
        // Work runs with the Settings left here, and these stay in force for whatever runs after
        // it.
        tmi.Work();
        return tmi;
    }

    static string[] Protocol(string path)
    {
        // Header lines start with '//' and are dropped. Runs of alignment spaces become one, so
        // fields can be picked out with Split(' ').
        return TestFiles.Lines(path).Where(l => !l.StartsWith("//")).Select(l => System.Text.RegularExpressions.Regex.Replace(l.Trim(), " +", " ")).ToArray();
    }

    [Fact]
    public async System.Threading.Tasks.Task Prot1_TextProtocolUnsorted_ValueModeKeepsChanges()
    {
        var dir = TestFiles.NewDir();
        // Mode 1 with value mode 2 keeps every reading in recording order. Decimals follow the
        // current culture, hence the comma replacement below.
        Batch(dir, Telemetry(), 1);
        Assert.Equal(new[]
        {
            "02.01.00 03:46:40,000 P5 = 100 Параметр 5",
            "02.01.00 03:46:40,100 P5 = 100 Параметр 5",
            "02.01.00 03:46:40,200 P5 = 101 Параметр 5",
            "02.01.00 03:46:40,200 P6 = 0.5 Знаковый",
            "02.01.00 03:46:41,500 R3 = 0x0002 РС слово 1",
        }, Protocol(Path.Combine(dir, "out.txt")).Select(l => l.Replace("0,5", "0.5")));
        // The header names each parameter and its comment, separated by tabs.
        Assert.Contains("//\tP6\t-\tЗнаковый", TestFiles.Lines(Path.Combine(dir, "out.txt")));

        Batch(dir, Telemetry(), 1, value: 1, out_name: "value.txt");
        // Value mode 1 keeps a reading only when it differs from that parameter's previous one.
        // P5's second 100 is dropped, leaving four values; field 4 of each line is the value.
        Assert.Equal(new[] { "100", "101", "0.5", "0x0002" }, Protocol(Path.Combine(dir, "value.txt")).Select(l => l.Split(' ')[4].Replace(',', '.')));

        // A key before the first section, a line with no '=' and a header with no ']' are passed
        // over, in a template that another reader holds open; a refused one shows a box that waits.
        var held = TestFiles.Write(dir, "held.sbl", "Версия=2\n" + Sbl.Replace("Name=P5\n", "Name=P5\nбез знака\n").Replace("[Param3]", "[Param3"));
        // The stream shares read access only, so the template can still be opened for reading but
        // not for writing.
        using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var run = System.Threading.Tasks.Task.Run(() => Batch(dir, Telemetry(), 1, out_name: "held.txt", sbl_file: held));
            // If Batch blocks on a message box, the 30-second delay wins and Assert.Same fails
            // instead of the test hanging.
            Assert.Same(run, await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(30000)));
        }
        // The passed-over lines change nothing: the held template gives the same protocol.
        Assert.Equal(Protocol(Path.Combine(dir, "out.txt")), Protocol(Path.Combine(dir, "held.txt")));
    }

    [Fact]
    public void Sorting_MergesWholeRecordsByTimeThenNumber()
    {
        var dir = TestFiles.NewDir();
        // The sort passes write their part files into TEMP_DIR.
        Settings.TEMP_DIR = dir;
        // 100 records over 3 parts, times and numbers repeating.
        var recs = Enumerable.Range(0, 100).Select(i => new MyRecord(new Random()) { Time = (i * 7) % 10, SBLID = (i * 3) % 7, Value = i }).ToList();
        var src = TestFiles.Write(dir, "recs.bin", recs.SelectMany(r => r.ToArr()).ToArray());
        // OrderBy and ThenBy are stable, so records with equal time and number keep their input
        // order in the expectation.
        var order = recs.OrderBy(r => r.Time).ThenBy(r => r.SBLID).Select(r => (r.Time, r.SBLID));

        // Splits src into 3 parts, sorts them and merges them; the returned path is the sorted
        // file.
        var sorted = new SortTMI().SortTMI_OneTime(src, 3, Path.Combine(dir, "t.kdr"));
        Assert.Equal(order, TestFiles.Bin(sorted).Select(r => (r.time, r.id)));
        // Both files are closed.
        using (new FileStream(src, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        using (new FileStream(sorted, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

        // The older pass sorts the parts as it merges them, by time.
        var cwd = Environment.CurrentDirectory;
        // SortTMI_old writes its buf*.bin into the current directory, which is process-wide and is
        // therefore restored in finally.
        Environment.CurrentDirectory = dir;
        try { new SortTMI().SortTMI_old(new[] { src, "3" }); }
        finally { Environment.CurrentDirectory = cwd; }
        // Only times are compared, because this pass orders by time alone; Single also checks that
        // exactly one buf file remains.
        Assert.Equal(order.Select(r => r.Time), TestFiles.Bin(Directory.GetFiles(dir, "buf*.bin").Single()).Select(r => r.time));
    }

    [Fact]
    public void Prot2_SortedByTimeThroughMergeSort_RepeatFilters()
    {
        var dir = TestFiles.NewDir();
        // Later times first, an exact repeat of P5 = 7 at 40.3, and values repeating over time.
        var kdr = Kdr((PM(Bshv + 9, (5, 0, 7), (6, 0, 2)), true),
                      (PM(Bshv, (5, 3, 7), (5, 3, 7), (5, 4, 7), (5, 5, 8)), true),
                      (PM(Bshv + 4, (5, 0, 8), (6, 0, 2)), true));
        // time: 2 prints BSHV seconds with tenths. Three file buffers force the merge, on a file
        // whose MCIs are out of time order.
        Batch(dir, kdr, 2, time: 2, buffers: 3);
        // Lines are sorted by time, then by parameter number. The eight zero triplets in each MCI
        // are not in the template and print nothing.
        Assert.Equal(new[] { "100000.3 P5 = 7", "100000.3 P5 = 7", "100000.4 P5 = 7", "100000.5 P5 = 8", "100004.0 P5 = 8", "100004.0 P6 = 2", "100009.0 P5 = 7", "100009.0 P6 = 2" },
            Protocol(Path.Combine(dir, "out.txt")).Select(l => string.Join(" ", l.Split(' ').Take(4)).Replace(',', '.')));

        Batch(dir, kdr, 2, time: 2, equal: 1, out_name: "equal.txt", buffers: 3);
        // Equal mode 1 drops the exact repeat of P5 = 7 at 100000.3, leaving 7 of the 8 lines.
        Assert.Equal(7, Protocol(Path.Combine(dir, "equal.txt")).Length);

        Batch(dir, kdr, 2, time: 2, value: 1, out_name: "value.txt", buffers: 3);
        // After sorting, value mode 1 keeps P5 at 7, 8, 7 (at .3, .5 and 100009.0) and P6 only at
        // 100004.0, because repeats are judged in time order.
        Assert.Equal(new[] { "100000.3 P5 = 7", "100000.5 P5 = 8", "100004.0 P6 = 2", "100009.0 P5 = 7" },
            Protocol(Path.Combine(dir, "value.txt")).Select(l => string.Join(" ", l.Split(' ').Take(4)).Replace(',', '.')));
        // The merge leaves no temporary files behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "tmp")));
    }

    [Fact]
    public void Prot3_TableCarriesValuesForward()
    {
        var dir = TestFiles.NewDir();
        // There is one row per distinct time and one column per parameter. Each cell carries the
        // latest value and reads Параметр не выдавался until the parameter first appears.
        Batch(dir, Telemetry(), 3);
        Assert.Equal(new[]
        {
            "Время;P5;P6;R3;",
            "02.01.00 03:46:40,000;100;Параметр не выдавался;Параметр не выдавался;",
            "02.01.00 03:46:40,100;100;Параметр не выдавался;Параметр не выдавался;",
            "02.01.00 03:46:40,200;101;0.5;Параметр не выдавался;",
            "02.01.00 03:46:41,500;101;0.5;0x0002;",
        }, TestFiles.Lines(Path.Combine(dir, "out.txt")).Select(l => l.Replace(";0,5;", ";0.5;")));

        // A service section (TypeMas 10, NumberMas 10): the PM parameter numbers get a column too.
        Batch(dir, Telemetry(), 3, out_name: "util.txt", sbl: Sbl + "[Param4]\nNumberMas=10\nTypeMas=10\nName=PMN\nOutputFmt=3\n");
        var util = TestFiles.Lines(Path.Combine(dir, "util.txt"));
        Assert.Equal("Время;P5;P6;R3;PMN;", util[0]);
        // At 40,100 the PMN column holds 5, the number of the PM parameter read there.
        Assert.Contains("02.01.00 03:46:40,100;100;Параметр не выдавался;Параметр не выдавался;5;", util);
    }

    [Fact]
    public void Prot4And5_BinaryRecordsAndShbl_BshvTime()
    {
        var dir = TestFiles.NewDir();
        // Mode 4 writes 24-byte records of three doubles (time, template parameter index and
        // scaled value), plus a .shbl file listing the parameters.
        Batch(dir, Telemetry(), 4, time: 2, out_name: "out.bin");
        var b = File.ReadAllBytes(Path.Combine(dir, "out.bin"));
        var recs = Enumerable.Range(0, b.Length / 24).Select(i => (t: BitConverter.ToDouble(b, i * 24), id: BitConverter.ToDouble(b, i * 24 + 8), v: BitConverter.ToDouble(b, i * 24 + 16))).ToList();
        // Indices follow template order (P5 is 1, P6 is 2, R3 is 3), and the bad MCI adds no
        // record.
        Assert.Equal(new[] { 1.0, 1, 1, 2, 3 }, recs.Select(r => r.id));
        Assert.Equal(new[] { 100, 100, 101, 0.5, 2 }, recs.Select(r => r.v));
        // With time mode 2, R3 at takt 5 of Bshv + 1 is 100001.5.
        Assert.Equal(100001.5, recs[4].t, 3);
        Assert.Equal("2;\"P6\";\"Знаковый\";4;2", TestFiles.Lines(Path.Combine(dir, "out.bin.shbl"))[1]);

        // Mode 5 sorts, and with value mode 1 P5's repeated 100 is dropped, leaving 4 records. The
        // default time mode 1 writes OLE Automation dates.
        Batch(dir, Telemetry(), 5, value: 1, out_name: "sorted.bin");
        b = File.ReadAllBytes(Path.Combine(dir, "sorted.bin"));
        Assert.Equal(4 * 24, b.Length);
        // Converted back from the OA date and counted from 2000-01-01, the first time equals Bshv
        // seconds to two decimals.
        Assert.Equal(Bshv, (DateTime.FromOADate(BitConverter.ToDouble(b, 0)) - new DateTime(2000, 1, 1)).TotalSeconds, 2);
        Assert.True(File.Exists(Path.Combine(dir, "sorted.bin.shbl")));

        // A file of one record gets BSHV seconds too.
        Batch(dir, Kdr((PM(Bshv, (5, 3, 1)), true)), 4, time: 2, out_name: "one.bin");
        // P5 at takt 3 gives 100000.3.
        Assert.Equal(Bshv + 0.3, BitConverter.ToDouble(File.ReadAllBytes(Path.Combine(dir, "one.bin")), 0), 3);
    }

    [Fact]
    public void Prot6To8_StatisticsAndHexDumps()
    {
        var dir = TestFiles.NewDir();
        // Records in two 600-second spans (99600.. and 100200..) of one frame.
        var kdr = Kdr((PM(100198, (5, 0, 1)), true), (PM(100199, (5, 0, 1)), true), (PM(100199, (6, 0, 1)), true),
                      (PM(100201, (5, 0, 1)), true), (PM(100202, (5, 0, 1)), true), (RS(100203, 1, 3, 0, 1), true), (PM(100204, (5, 0, 1)), false));
        // Seven MCIs fill one frame exactly. Times are shown rounded down to 600 s: 100198 gives
        // 99600 (03:40:00 on day two), while 100202 and 100204 both give 100200 (03:50:00).
        var tmi = Batch(dir, kdr, 6, out_name: "stat.txt");
        var stat = TestFiles.Lines(Path.Combine(dir, "stat.txt"));
        Assert.Contains("Минимальное время МЦИ в файле(абсолютное):     02.01.00 03:40:00", stat);
        Assert.Contains("Максимальное время МЦИ в файле(абсолютное):    02.01.00 03:50:00", stat);
        Assert.Contains("Количество пакетов МЦИ СУ с неверной ДКС:1", stat);
        Assert.Contains("Количество РС №3 :    1", stat);
        // Each line is name, count and bytes. The five good PM MCIs hold 45 empty triplets (90
        // bytes), four P5 and one P6, at 2 bytes each. The RS counts its 28 data words, 56 bytes,
        // and the bad MCI is not counted.
        Assert.Equal(new[] { "\"РС тип 1 №3\";1;56", "\"ПМ №0\";45;90", "\"ПМ №5\";4;8", "\"ПМ №6\";1;2" }, TestFiles.Lines(Path.Combine(dir, "t_stat.csv")).Skip(1));
        // Mode 6 writes no hex dumps.
        Assert.False(File.Exists(Path.Combine(dir, "t_SHEX.txt")));
        // A second file through the same DecodedTMI counts its own times only.
        tmi.KDRFilename = TestFiles.Write(dir, "u.kdr", Kdr((PM(101000, (5, 0, 1)), true)));
        tmi.OutTXTFileName = Path.Combine(dir, "stat2.txt");
        // Running Work on the same object with a new file: 101000 rounds to 100800 (04:00:00), so
        // the first file's minimum is not kept.
        tmi.Work();
        Assert.Contains("Минимальное время МЦИ в файле(абсолютное):     02.01.00 04:00:00", TestFiles.Lines(Path.Combine(dir, "stat2.txt")));
        // МПД №33 of 25 words, then №33 of 10 and №34 of 12 in one MCI; РМПД №9 of 10 and 11 words: volumes in bytes.
        ushort[] Mpd(int num, int len) => new[] { (ushort)(Bshv & 0xFFFF), (ushort)(Bshv >> 16), (ushort)((num << 8) | (len << 2)) }.Concat(new ushort[len]).ToArray();
        // An РМПД record puts the number from bit 10 and the length from bit 4 in its first word,
        // with the time words after it.
        ushort[] Rmpd(int num, int len) => new[] { (ushort)((num << 10) | (len << 4)), (ushort)(Bshv >> 16), (ushort)(Bshv & 0xFFFF) }.Concat(new ushort[len]).ToArray();
        // Each RS carries exactly 28 data words: 3 + 25; 13 + 15; and one leading word + 13 + 14.
        // Volumes count payload words only: (25 + 10) * 2 = 70 and 12 * 2 = 24, 94 in all, and (10
        // + 11) * 2 = 42.
        Batch(dir, Kdr((RS(Bshv, 4, 0, 0, Mpd(33, 25)), true), (RS(Bshv, 4, 0, 0, Mpd(33, 10).Concat(Mpd(34, 12)).ToArray()), true),
                       (RS(Bshv, 6, 1, 0, new ushort[1].Concat(Rmpd(9, 10)).Concat(Rmpd(9, 11)).ToArray()), true)), 6, out_name: "mpd.txt");
        Assert.Contains("Объем МПД(байт):                         94", TestFiles.Lines(Path.Combine(dir, "mpd.txt")));
        Assert.Contains("Объем РМПД(байт):                         42", TestFiles.Lines(Path.Combine(dir, "mpd.txt")));
        Assert.Equal(new[] { "\"МПД №33\";2;70", "\"МПД №34\";1;24", "\"РМПД №9\";2;42" }, TestFiles.Lines(Path.Combine(dir, "t_stat.csv")).Where(l => l.Contains("МПД")));
        // An empty recording has no times, only its counts.
        Batch(dir, new byte[0], 6, out_name: "empty.txt");
        Assert.Contains("Количество кадров ТМИ в файле:           0", TestFiles.Lines(Path.Combine(dir, "empty.txt")));
        Assert.DoesNotContain(TestFiles.Lines(Path.Combine(dir, "empty.txt")), l => l.StartsWith("Минимальное"));

        // Mode 7 names its dumps after t.kdr: SHEX lists each parameter, and MHEX lists each MCI
        // with + for a good and - for a bad DKS. It also writes the МПД and РМПД files and does
        // not create the named output.
        Batch(dir, Telemetry(), 7, out_name: "hex.txt");
        var shex = TestFiles.Lines(Path.Combine(dir, "t_SHEX.txt"));
        Assert.Equal("***** Кадр № 0 *****", shex[0]);
        Assert.Contains("  ПМ     6 02.01.00 03:46:40,200 : FFFF", shex);
        Assert.Contains(TestFiles.Lines(Path.Combine(dir, "t_MHEX.txt")), l => l.StartsWith("+ РС 1   3 02.01.00 03:46:41,500 : "));
        Assert.Contains(TestFiles.Lines(Path.Combine(dir, "t_MHEX.txt")), l => l.StartsWith("- ПМ     5 02.01.00 03:46:42,000 : "));
        Assert.True(File.Exists(Path.Combine(dir, "t_MPD.txt")) && File.Exists(Path.Combine(dir, "t_RMPD.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "hex.txt")));

        // With the dumps the statistics go beside the telemetry, as its _stat.txt.
        Batch(dir, Telemetry(), 8, out_name: "both.txt");
        // The count is of P5 readings in good MCIs, three of them in the first MCI.
        Assert.Contains("Количество ПМ №5 :    3", TestFiles.Lines(Path.Combine(dir, "t_stat.txt")));
        Assert.Equal("***** Кадр № 0 *****", TestFiles.Lines(Path.Combine(dir, "t_SHEX.txt"))[0]);
    }

    [Fact]
    public void Decoding_FrameCheckMasksShiftsSignsAndScales()
    {
        var dir = TestFiles.NewDir();
        var sbl =
            // bits 4-11 of the word, unsigned
            "[Param1]\nNumberMas=9\nTypeMas=1\nName=MASKED\nTypePar=4\nOutputFmt=3\nMask=4080\nShift=4\n" +
            // signed byte from the high byte (odd offset), and from the low byte (even offset)
            "[Param2]\nNumberMas=10\nTypeMas=1\nOffset=1\nName=HI\nTypePar=7\nOutputFmt=3\nMask=-1\n" +
            "[Param3]\nNumberMas=10\nTypeMas=1\nOffset=0\nName=LO\nTypePar=7\nOutputFmt=3\nMask=-1\n" +
            // 32-bit signed from RS words 1-2 (low word first), scaled: value / 4 - 10
            "[Param4]\nNumberMas=2\nTypeMas=8\nOffset=2\nName=LONG\nTypePar=3\nOutputFmt=4\nScale=4,0\nAddValue=-10\nMask=-1\n" +
            // word with swapped bytes
            "[Param5]\nNumberMas=2\nTypeMas=8\nOffset=6\nName=SWAP\nTypePar=10\nOutputFmt=0\nMask=65535\n";
        // MASKED is 0xABCD & 0xFF0 = 0xBC0, shifted by 4 to give 188. HI takes 0x80 = -128 and LO
        // takes 0xFF = -1. LONG reads 0xFFFF:0xFFF0 = -16, and -16 / 4 - 10 = -14. SWAP turns
        // 0x1234 into 0x3412. The bad MCI's MASKED = 1 must not appear.
        var kdr = Kdr((PM(Bshv, (9, 0, 0xABCD), (10, 0, 0x80FF)), true),
                      (RS(Bshv, 0, 2, 0, 0, 0xFFF0, 0xFFFF, 0x1234), true),
                      (PM(Bshv + 1, (9, 0, 0x0010)), false));
        Batch(dir, kdr, 1, sbl: sbl);
        // Fields 2 to 4 of each line are the name, '=' and the value; the timestamp is skipped.
        Assert.Equal(new[] { "MASKED = 188", "LO = -1", "HI = -128", "LONG = -14", "SWAP = 0x3412" },
            Protocol(Path.Combine(dir, "out.txt")).Select(l => string.Join(" ", l.Split(' ').Skip(2).Take(3))));
    }

    [Fact]
    public void CsvTemplate_GivesTheSameProtocolAsSbl()
    {
        var dir = TestFiles.NewDir();
        Batch(dir, Telemetry(), 1, out_name: "sbl.txt");

        // A place is ПРИЗН with the number before or after it, or an RS number with an offset,
        // quoted because it contains the delimiter. Masks may be written in hex or in decimal.
        var csv = TestFiles.Write(dir, "t.csv",
            "Имя;Расположение;Комментарий;Параметр;Тип;Формат;Масштаб;Добавка;Система;Маска;Сдвиг;Краткое\r\n" +
            ";ПРИЗН №5;Параметр 5;P5;WORD;DEC;1;0;СУ;0xFFFF;0;\r\n" +
            ";№6 ПРИЗН;Знаковый;P6;SMALLINT;FLOAT;2;1;СУ;0xFFFF;0;\r\n" +
            ";\"РАЗ БЦВС №3; СМЕЩЕНИЕ:2\";РС слово 1;R3;WORD;HEX;1;0;СУ;65535;0;\r\n");
        var tmi = new DecodedTMI();
        tmi.OpenShablon(csv, SHABLON_MODE.CSV);
        // t.kdr is the recording that Batch wrote just above.
        tmi.KDRFilename = Path.Combine(dir, "t.kdr");
        Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE = false;
        // No OutTXTFileName is set, so Work names the output after the recording with a .txt
        // extension.
        tmi.Work();

        Assert.Equal(Path.Combine(dir, "t.txt"), tmi.OutTXTFileName);
        // Header lines included, the CSV template gives the same file as the INI one.
        Assert.Equal(TestFiles.Lines(Path.Combine(dir, "sbl.txt")), TestFiles.Lines(tmi.OutTXTFileName));

        // The window's DecodedTMI then decodes another file with a smaller template, as afresh.
        tmi.OpenShablon(TestFiles.Write(dir, "p5.sbl", Sbl.Substring(0, Sbl.IndexOf("[Param2]"))), SHABLON_MODE.INI);
        tmi.KDRFilename = TestFiles.Write(dir, "u.kdr", Kdr((PM(Bshv + 5, (5, 0, 7), (6, 0, 1)), true)));
        tmi.Work();
        // P6 is still in the MCI but not in the new template, so only P5 is printed.
        Assert.Equal(new[] { "02.01.00 03:46:45,000 P5 = 7 Параметр 5" }, Protocol(tmi.OutTXTFileName));
        Assert.Equal(2, TestFiles.Lines(tmi.OutTXTFileName).Count(l => l.StartsWith("//\t")));
    }

    [Fact]
    public void SettingsForm_OkHandsTheChoicesToSettings_BadNumberIsRefused()
    {
        // Known starting values make the assertion below show the form's changes.
        Settings.PROT_MODE = 1;
        Settings.NUM_OF_FILE_BUF = 0;
        using (var form = new SettingsForm())
        {
            // Single fails the test if a control name is missing or repeated.
            Control Find(string name) => form.Controls.Find(name, true).Single();
            ((RadioButton)Find("mode3")).Checked = true;
            ((RadioButton)Find("time2")).Checked = true;
            ((RadioButton)Find("repeat1")).Checked = true;
            ((RadioButton)Find("repeatval1")).Checked = true;
            ((RadioButton)Find("align4")).Checked = true;
            Find("Num_of_buf").Text = "12";
            Find("Size_of_buf").Text = "64";
            Find("fTableColumnDelimeter").Text = "\t";
            // The OK handler is private, so it is called through reflection with a null sender.
            var ok = typeof(SettingsForm).GetMethod("Button1Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            ok.Invoke(form, new object[] { null, EventArgs.Empty });

            // Each control lands in one setting: mode3, time2, repeat1, repeatval1 and align4 by
            // their digits, the buffer count and size as numbers, and the delimiter as typed.
            Assert.Equal((3, 2, 1, 1, 4, 12, 64, "\t"), (Settings.PROT_MODE, Settings.TIME_MODE, Settings.EQUAL_REPEAT_MODE, Settings.VALUE_REPEAT_MODE,
                Settings.REPORT_PARAM_NAME_ALIGN, Settings.NUM_OF_FILE_BUF, Settings.ALLOWED_MEMORY_SIZE, Settings.TableColumnDelimeter));
        }
        using (var form = new SettingsForm())
        {
            ((RadioButton)form.Controls.Find("mode5", true).Single()).Checked = true;
            form.Controls.Find("Num_of_buf", true).Single().Text = "много";
            var ok = typeof(SettingsForm).GetMethod("Button1Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Reflection wraps the handler's exception in a TargetInvocationException.
            var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() => ok.Invoke(form, new object[] { null, EventArgs.Empty }));
            Assert.Equal("Число буферов задано не верно", ex.InnerException.Message);
            // The refused entry leaves the buffer count set by the first form.
            Assert.Equal(12, Settings.NUM_OF_FILE_BUF);
        }
        // Settings is shared with the other tests, so the delimiter goes back to ';'.
        Settings.TableColumnDelimeter = ";";
    }
}
