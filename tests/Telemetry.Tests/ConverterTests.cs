/*
 * Builds small recordings in a fresh directory, runs each public converter on them with a
 * generated template pair, and checks the files it writes beside the output .tt: the .csv rows,
 * the change and decode logs, the .tt records and the .bin. The bus-device tests share one recipe.
 * Mko builds 82-byte records, Dat puts them after a zero-filled head, SumPlusOne or Sum5555 add
 * the closing word, and MkoVars with MkoWords describe the variables. The K001A3 and АТМИ tests
 * write raw word streams and frames instead, SimpleTT is fed a .bin of MyRecord, and StringWalker
 * and IndentWriter are driven directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using worker2;
using Xunit;

/// <summary>
/// The public converters that no window calls: the bus devices, K001A3, АТМИ and SimpleTT.
/// </summary>
public class ConverterTests
{
    /// <summary>
    /// One 82-byte bus record: time, status word (format 1 or 2 in SCC), command word, data.
    /// </summary>
    static byte[] Mko(uint sec, int abonent, int format, int podadres, params ushort[] data)
    {
        // The record holds seconds at offset 0, the status word at offset 8 and 36 little-endian
        // words from offset 10, so 10 + 36 * 2 = 82 bytes. Offset 4 stays zero unless a test
        // writes it afterwards.
        var rec = new byte[82];
        BitConverter.GetBytes(sec).CopyTo(rec, 0);
        // The status word carries format - 1 from bit 10: format 2 sets it to 0x0400, and format 1
        // leaves it zero.
        BitConverter.GetBytes((ushort)((format - 1) << 10)).CopyTo(rec, 8);
        var words = new ushort[36];
        // The count field keeps only 5 bits. For abonent 2, subaddress 1 and 4 words this is
        // 0x1000 | 0x20 | 4 = 0x1024, and a 32-word block is written with a count of 0.
        words[0] = (ushort)((abonent << 11) | (podadres << 5) | (data.Length & 31));
        // Format 1 data starts at word 1. Format 2 data starts at word 2, so word 1 stays zero.
        data.CopyTo(words, format == 2 ? 2 : 1);
        for (int i = 0; i < 36; i++)
            BitConverter.GetBytes(words[i]).CopyTo(rec, 10 + i * 2);
        return rec;
    }

    static string Dat(string dir, params byte[][] records)
    {
        // The records follow 5416 zero bytes, so the first record begins at that offset in f.dat.
        return TestFiles.Write(dir, "f.dat", new byte[5416].Concat(records.SelectMany(r => r)).ToArray());
    }

    static ushort[] SumPlusOne(params ushort[] data)
    {
        // The closing word is the data sum plus one, cut to 16 bits. For 0x0102, 0xFFFE and 0x0001
        // the sum is 0x10101, and the word is 0x0102.
        return data.Concat(new[] { (ushort)(data.Sum(x => x) + 1) }).ToArray();
    }

    static ushort[] Sum5555(params ushort[] data)
    {
        // The closing word makes the whole block sum to 0x5555 modulo 0x10000. For 1, 0x1111 and
        // 0x2222 the sum is 0x3334, and the word is 0x2221.
        return data.Concat(new[] { (ushort)(0x5555 - data.Sum(x => x)) }).ToArray();
    }

    /// <summary>
    /// The tuple fields are name, width, signedness, coefficient, shown base and description. The
    /// tests bear this out: B is signed with coefficient 0.1, so 0xFFFE shows as -0.2.
    /// </summary>
    static readonly (string, int, string, double, string, string)[] MkoVars =
    {
        ("A", 16, "unsigned", 1, "HEX", "Слово А"),
        ("B", 16, "signed", 0.1, "DEC", "Слово Б"),
        ("F", 16, "unsigned", 1, "HEX", "Флаги"),
    };

    /// <summary>
    /// Each entry is word index, variable, start bit, length and the shift of the piece inside the
    /// variable. Index 0 is the first data word, so A takes the word right after the command word.
    /// </summary>
    static readonly (int, string, int, int, int)[] MkoWords = { (0, "A", 0, 16, 0), (1, "B", 0, 16, 0), (2, "F", 0, 16, 0) };

    static string[] Rows(string csv, string name)
    {
        // Row columns are read as 1 = time, 2 = name and 3 = value, and each row becomes
        // "time=value" for one name.
        return TestFiles.Csv(csv).Where(r => r[2] == name).Select(r => r[1] + "=" + r[3]).ToArray();
    }

    [Fact]
    public void Mko_DecodesTheDevicesFramesOnly()
    {
        var dir = TestFiles.NewDir();
        // Array 1 is for format-1 frames with subaddress 1, and array 2 + 32 is for the format-2
        // frame with subaddress 2.
        var tfd = TestFiles.Tfd(dir, MkoVars, (1, MkoWords), (2 + 32, MkoWords));
        var erfd = TestFiles.Erfd(dir, "<Var origName=\"F\"><Bit index=\"0\" signalName=\"Вкл\"/></Var>");
        // The second record fails its check because 1 + 2 + 3 + 1 = 7, not 9. The third comes from
        // abonent 3. Only the first and fourth records may produce values.
        var src = Dat(dir,
            Mko(1000, 2, 1, 1, SumPlusOne(0x0102, 0xFFFE, 0x0001)),
            Mko(1001, 2, 1, 1, 1, 2, 3, 9),                          // bad checksum
            Mko(1002, 3, 1, 1, SumPlusOne(5, 5, 5)),                 // another device
            Mko(1003, 2, 2, 2, SumPlusOne(0x0A0B, 20, 0)));          // format 2: array 2 + 32
        var tt = Path.Combine(dir, "out.tt");

        new BSU506_S506(src, tfd, erfd, tt, is_amk_tmi: true).Convert(true, true, true, false);

        var csv = Path.Combine(dir, "out.csv");
        // Times are counted from the first record, so 1000 gives 0 and 1003 gives 3. A is 0x0102 =
        // 258 and then 0x0A0B = 2571.
        Assert.Equal(new[] { "0=258", "3=2571" }, Rows(csv, "A"));
        // B is signed: 0xFFFE = -2, times 0.1 gives -0.2, and 20 times 0.1 gives 2.
        Assert.Equal(new[] { "0=-0.2", "3=2" }, Rows(csv, "B").Select(r => r.Replace(',', '.')));
        // Вкл is bit 0 of F: F is 0x0001 in the first frame and 0 in the last.
        Assert.Equal(new[] { "0=1", "3=0" }, Rows(csv, "Вкл"));
        var log = TestFiles.Lines(Path.Combine(dir, "out.log"));
        Assert.Equal(2, log.Length);
        Assert.EndsWith("F/0 = 0 - (0x0000) Вкл", log[1]);
        var decode_log = TestFiles.Lines(Path.Combine(dir, "out.decode_log"));
        // The decode log gets one line per frame of this device, with five characters after
        // "KS_Ok:". The bad checksum shows "-", and the abonent-3 frame gets no line.
        Assert.Equal(new[] { "+ ms ", "- ms ", "+ msi" }, decode_log.Select(l => l.Substring(l.IndexOf("KS_Ok:") + 6, 5)));
        Assert.Equal(4, TestFiles.Lines(Path.Combine(dir, "out.log.txt")).Length);
        var (names, records) = TestFiles.ReadTT(tt);
        Assert.Equal(new[] { 0f, 3f }, records.Where(r => names[r.id] == "A").Select(r => r.time));
        Assert.Equal(6 * 24 + 2 * 24, new FileInfo(Path.Combine(dir, "out.bin")).Length);
    }

    [Fact]
    public void Mko_ChecksumRulesOfTheDevices()
    {
        Func<string, string, string, string, Converter_Base_MKO> s506 = (a, b, c, d) => new BSU506_S506(a, b, c, d);
        // Each row gives the device's abonent, format and subaddress, the rule that makes its
        // closing word, and whether a broken closing word must drop the frame.
        var devices = new (string name, Func<string, string, string, string, Converter_Base_MKO> make, int abonent, int format, int podadres, Func<ushort[], ushort[]> good, bool checks)[]
        {
            ("S506", s506, 2, 1, 1, SumPlusOne, true),
            ("ASN", (a, b, c, d) => new BSU506_ASN(a, b, c, d), 5, 1, 1, SumPlusOne, true),
            ("SIB", (a, b, c, d) => new BSU506_SIB(a, b, c, d), 6, 1, 1, SumPlusOne, true),
            ("BUPR", (a, b, c, d) => new BSU506_BUPR(a, b, c, d), 8, 1, 1, SumPlusOne, true),
            ("KRD", (a, b, c, d) => new BSU506_KRD(a, b, c, d), 13, 1, 1, SumPlusOne, true),
            ("OES", (a, b, c, d) => new BSU506_OES(a, b, c, d), 14, 1, 1, SumPlusOne, true),
            ("DISS", (a, b, c, d) => new BSU506_DISS(a, b, c, d), 21, 1, 1, SumPlusOne, true),
            ("TPS", (a, b, c, d) => new BSU506_TPS(a, b, c, d), 4, 1, 1, SumPlusOne, true),
            ("TPS mti2", (a, b, c, d) => new BSU506_TPS(a, b, c, d), 4, 2, 20, SumPlusOne, false),
            ("BREO", (a, b, c, d) => new BSU506_BREO(a, b, c, d, 11), 11, 1, 1, Sum5555, true),
            ("BREO mnpz", (a, b, c, d) => new BSU506_BREO(a, b, c, d, 11), 11, 1, 9, Sum5555, false),
            ("U233", (a, b, c, d) => new BSU506_U233(a, b, c, d), 10, 1, 2, SumPlusOne, false),
            ("BCVS", (a, b, c, d) => new BSU506_BCVS(a, b, c, d), 25, 1, 1, Sum5555, true),
        };
        foreach (var dev in devices)
        {
            var dir = TestFiles.NewDir();
            // BCVS takes the array from the low 6 bits of word 0 (1), the others from the subaddress.
            var tfd = TestFiles.Tfd(dir, MkoVars, (1, MkoWords), (9, MkoWords), (2, MkoWords), (20 + 32, MkoWords));
            var erfd = TestFiles.Erfd(dir, "");
            // The block is 1, 0x1111, 0x2222 and the closing word, so F (word 2) is 0x2222 = 8738.
            var good = dev.good(new ushort[] { 1, 0x1111, 0x2222 });
            var bad = (ushort[])good.Clone();
            // Flipping bit 8 of the closing word breaks both the plus-one rule and the 0x5555
            // rule.
            bad[3] ^= 0x0100;
            var src = Dat(dir, Mko(1, dev.abonent, dev.format, dev.podadres, good), Mko(2, dev.abonent, dev.format, dev.podadres, bad));
            dev.make(src, tfd, erfd, Path.Combine(dir, "out.tt")).Convert(false, true, false, false);
            // A checking device gives F only at time 1. The others give it for both frames.
            Assert.True((dev.checks ? new[] { "1=8738" } : new[] { "1=8738", "2=8738" }).SequenceEqual(Rows(Path.Combine(dir, "out.csv"), "F")), dev.name);
        }
    }

    [Fact]
    public void Bcvs_ArrayNumberFromTheFirstDataWord()
    {
        var dir = TestFiles.NewDir();
        // B is split over words 1 and 2, and word 1 also carries A.
        var tfd = TestFiles.Tfd(dir, MkoVars, (5, new[] { (1, "B", 0, 8, 8), (1, "A", 8, 8, 0), (2, "B", 8, 8, 0), (3, "F", 0, 16, 0) }));
        var erfd = TestFiles.Erfd(dir, "<Var origName=\"F\"><Bitset name=\"Режим\" start=\"0\" len=\"2\" show=\"dec\"><State name=\"Авто\" val=\"2\"/></Bitset></Var>");
        // The first data word 0x0045 has 5 in its low 6 bits, which selects array 5 in the
        // template.
        var first = Mko(7, 25, 1, 3, Sum5555(0x0045, 0x12FF, 0x8000, 2));
        BitConverter.GetBytes(500000u).CopyTo(first, 4);                 // and half a second in microseconds
        // The second frame's first word also ends in 5, but with subaddress 9 it must give no rows
        // and no decode line.
        var src = Dat(dir, first, Mko(8, 25, 1, 9, Sum5555(0x0005, 1, 1, 1)));
        var tt = Path.Combine(dir, "out.tt");

        new BSU506_BCVS(src, tfd, erfd, tt).Convert(true, true, true, false);

        var csv = Path.Combine(dir, "out.csv");
        Assert.Equal(new[] { "7.5=-12.8" }, Rows(csv, "B").Select(r => r.Replace(',', '.')));
        Assert.Equal(new[] { "7.5=18" }, Rows(csv, "A").Select(r => r.Replace(',', '.')));
        // Word 3 = 2, so Режим (bits 0-1) is 2, which the erfd names Авто.
        Assert.Equal(new[] { "7.5=2" }, Rows(csv, "Режим").Select(r => r.Replace(',', '.')));
        Assert.Contains(TestFiles.Lines(Path.Combine(dir, "out.log")), l => l.EndsWith("F/0-1 = 2 - (0x0002) Режим - Авто"));
        Assert.Single(TestFiles.Lines(Path.Combine(dir, "out.decode_log")));
        Assert.Contains("B", TestFiles.ReadTT(tt).names.Values);
    }

    [Fact]
    public void Sovp_CountsInterruptBitsAndLogsValueChanges()
    {
        var dir = TestFiles.NewDir();
        // B is split over words 1 and 2, and word 1 also carries C.
        var vars = MkoVars.Concat(new[] { ("C", 8, "unsigned", 1.0, "DEC", "Байт") }).ToArray();
        // The array is found by its first data word, 0xA109, which d1[0] carries whole.
        var tfd = TestFiles.Tfd(dir, vars, (0xA109, new[] { (1, "B", 0, 8, 8), (1, "C", 8, 8, 0), (2, "B", 0, 8, 0), (3, "A", 0, 16, 0), (15, "F", 0, 16, 0) }));
        var erfd = TestFiles.Erfd(dir, "");
        // Word 1 = 0x2A01 gives C = 0x2A = 42 and low byte 0x01. Word 2 adds 0x02, so B = 0x0102 =
        // 258, times 0.1 is 25.8. A is word 3 = 4.
        var d1 = new ushort[16]; d1[0] = 0xA109; d1[1] = 0x2A01; d1[2] = 0x0002; d1[3] = 4; d1[4] = 0x0003; d1[14] = 0x8000; d1[15] = 0x00F0;
        // The second frame changes only A, to 5, and word 15, from 0x00F0 (four bits set) to
        // 0x0001 (one bit set).
        var d2 = (ushort[])d1.Clone(); d2[3] = 5; d2[15] = 0x0001;
        var src = Dat(dir, Mko(3, 25, 1, 9, d1), Mko(4, 25, 1, 9, d2));
        var tt = Path.Combine(dir, "out.tt");

        new BSU506_SOVP(src, tfd, erfd, tt).Convert(true, true, true, false);

        Assert.Equal(new[] { "3=4", "4=5" }, Rows(Path.Combine(dir, "out.csv"), "A"));
        Assert.Equal(new[] { "3=25.8", "4=25.8" }, Rows(Path.Combine(dir, "out.csv"), "B").Select(r => r.Replace(',', '.')));
        Assert.Equal(new[] { "3=42", "4=42" }, Rows(Path.Combine(dir, "out.csv"), "C"));
        var ned = TestFiles.Lines(Path.Combine(dir, "out.nedorabotki.txt"));
        Assert.Contains("CG:4 PVV:3 CP:4 СД:", ned[0]);
        // The reported maximum of 4 matches the four set bits of 0x00F0 in the first frame.
        Assert.StartsWith("Макс. нештатных прерываний в ЦПр: 4 в ", ned[3]);
        // Only A changes between frames, so its new value 5 must appear in the log.
        Assert.Contains(TestFiles.Lines(Path.Combine(dir, "out.log")), l => l.EndsWith("A = 5 - (0x0005) Слово А"));
        Assert.Contains("sovp09", File.ReadAllText(Path.Combine(dir, "out.decode_log")));
    }

    [Fact]
    public void Bins_Word19CarriesTheParameterChosenByWords20And21()
    {
        var dir = TestFiles.NewDir();
        var tfd = TestFiles.Tfd(dir, MkoVars, (1, new[] { (0, "A", 0, 16, 0) }));
        var erfd = TestFiles.Erfd(dir, "");
        var data = new ushort[31];
        // Word 19 holds 0x0180 = 384. Word 21 holds 3 from bit 2 here and 2 from bit 2 in the
        // second frame, which chooses the parameter word 19 is read as.
        data[0] = 0x1234; data[19] = 0x0180; data[21] = 3 << 2;
        var temp = (ushort[])data.Clone(); temp[21] = 2 << 2;
        // SumPlusOne makes 32 words, so the command word's count field is 0.
        var src = Dat(dir, Mko(1, 7, 1, 1, SumPlusOne(data)), Mko(2, 7, 1, 1, SumPlusOne(temp)));
        var tt = Path.Combine(dir, "out.tt");

        new BSU506_BINS(src, tfd, erfd, tt).Convert(true, true, false, false);

        var csv = Path.Combine(dir, "out.csv");
        Assert.Equal(new[] { "1=384" }, Rows(csv, "CurrModeTime"));
        // The same 384 read as BChE_Temp gives 1.5, which is 384 / 256.
        Assert.Equal(new[] { "2=1.5" }, Rows(csv, "BChE_Temp").Select(r => r.Replace(',', '.')));
        Assert.Equal(new[] { "1=4660", "2=4660" }, Rows(csv, "A"));
        Assert.Contains("CurrModeTime", TestFiles.ReadTT(tt).names.Values);
    }

    static readonly (string, int, string, double, string, string)[] KVars =
    {
        ("V", 16, "unsigned", 1, "DEC", "Значение"),
        ("S", 16, "signed", 1, "DEC", "Со знаком"),
    };

    [Fact]
    public void K001A3Spp_FindsArraysByTheSyncByte()
    {
        var dir = TestFiles.NewDir();
        var tfd = TestFiles.Tfd(dir, KVars, (3, new[] { (2, "V", 8, 16, 0), (3, "S", 8, 16, 0) }));
        var erfd = TestFiles.Erfd(dir, "");
        // Time comes from bit 8 of word 1, so 150 gives 1.5 s. V is bits 8-23 of word 2. The 1s in
        // the low bits of later words are never read.
        uint[] Array(uint time, uint v, uint s) => new uint[] { 0x03000057, (time << 8) | 1, (v << 8) | 1, s | 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        // Bits 8-23 hold 0xFFFE, which is -2 as a signed value. The 0x60 in the top byte lies
        // outside S's 16 bits.
        var s_neg = 0x6000_0000u | (0xFFFEu << 8);
        // The stray word has no array header. The broken array is a header followed by one word
        // before the next header, so only the two full arrays give rows.
        var words = new uint[] { 0xDEAD0000, 0x03000057, 5 }       // a stray word and a broken array
            .Concat(Array(150, 42, s_neg)).Concat(Array(250, 43, 0x00010000)).ToArray();
        // The recording ends with two bytes short of a word.
        var src = TestFiles.Write(dir, "f.bin", TestFiles.Words(words).Concat(new byte[] { 0x57, 0 }).ToArray());
        var tt = Path.Combine(dir, "out.tt");

        new K001A3SPP(src, tfd, erfd, tt).Convert(true, true, true, false);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        // The second S is 0x00010000, which is bits 8-23 = 0x0100 = 256.
        Assert.Equal(new[] { "1.5;V;42", "1.5;S;-2", "2.5;V;43", "2.5;S;256" }, csv.Select(r => (r[0] + ";" + r[1] + ";" + r[2]).Replace(',', '.')));
        Assert.Equal(2, TestFiles.Lines(Path.Combine(dir, "out.log.txt")).Length);
        var names = TestFiles.ReadTT(tt).names;
        var s_id = names.First(n => n.Value == "S").Key;
        Assert.Equal(new[] { -2.0, 256 }, TestFiles.Bin(Path.Combine(dir, "out.bin")).Where(r => r.id == s_id).Select(r => r.value));
    }

    [Fact]
    public void K001A3Ap70m_ArrayNumberAndTimeFields()
    {
        var dir = TestFiles.NewDir();
        var tfd = TestFiles.Tfd(dir, KVars, (9, new[] { (2, "V", 0, 16, 0), (3, "S", 0, 16, 0) }));
        var erfd = TestFiles.Erfd(dir, "");
        var arr = new uint[16];
        // The array number 9 sits from bit 23 of word 0, and time is 1000 from bit 13 of word 1. V
        // is 7, and S is the low 16 bits 0xFFFF = -1, with 0x6000 above them ignored.
        arr[0] = (9u << 23) | 0x57; arr[1] = 1000u << 13; arr[2] = 7; arr[3] = 0x6000_0000u | 0xFFFF;
        // The recording ends with three bytes short of a word.
        var src = TestFiles.Write(dir, "f.bin", TestFiles.Words(arr).Concat(new byte[3]).ToArray());
        var tt = Path.Combine(dir, "out.tt");

        new K001A3AP70M(src, tfd, erfd, tt).Convert(true, true, false, false);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        // Word 1's 1000 must come out as 51.2 s.
        Assert.Equal(51.2, TestFiles.Num(csv[0][0]), 3);
        Assert.Equal(new[] { "V=7", "S=-1" }, csv.Select(r => r[1] + "=" + r[2]));
        var s_id = TestFiles.ReadTT(tt).names.First(n => n.Value == "S").Key;
        Assert.Equal(new[] { -1.0 }, TestFiles.Bin(Path.Combine(dir, "out.bin")).Where(r => r.id == s_id).Select(r => r.value));
    }

    [Fact]
    public void K051mAtmi_ScalesAnalogValuesByTheXmiTemplate()
    {
        var dir = TestFiles.NewDir();
        var xmi = TestFiles.Write(dir, "t.xmi", "<?xml version=\"1.0\"?>\n<Settings><Analog><par id=\"1\" coef=\"2\" name=\"A1\"/><par id=\"2\" coef=\"1\" name=\"A2\"/></Analog></Settings>");
        // A frame holds the type at 0, the count at 2, the takt at 4, then 32-bit values from
        // offset 8 in a 160-byte block.
        byte[] Frame(ushort type, ushort count, uint takt, params int[] values)
        {
            var f = new byte[160];
            BitConverter.GetBytes(type).CopyTo(f, 0);
            BitConverter.GetBytes(count).CopyTo(f, 2);
            BitConverter.GetBytes(takt).CopyTo(f, 4);
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(f, 8 + 4 * i);
            return f;
        }
        // The type-1 frame at takt 200 gives no rows. The last frame has a count of 1, so its
        // second value 7 is not read.
        var src = TestFiles.Write(dir, "f.atmi", Frame(2, 2, 100, 12345, -5000).Concat(Frame(1, 2, 200, 1, 1)).Concat(Frame(2, 1, 300, 10000, 7)).ToArray());
        var tt = Path.Combine(dir, "out.tt");

        new K_051m_ATMI(src, tt, xmi).Convert(false, true, true, false);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        // Values come out as raw × coef / 10000: 12345 × 2 gives 2.469, -5000 × 1 gives -0.5, and
        // 10000 × 2 gives 2.
        Assert.Equal(new[] { "100 A1 2.469", "100 A2 -0.5", "300 A1 2" }, csv.Select(r => r[1] + " " + r[2] + " " + Math.Round(TestFiles.Num(r[3]), 4).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var (names, records) = TestFiles.ReadTT(tt);
        // The .tt times are takt × 0.0512: 100 gives 5.12 and 300 gives 15.36.
        Assert.Equal(new[] { 5.12f, 15.36f }, records.Where(r => names[r.id] == "A1").Select(r => (float)Math.Round(r.time, 2)));
        Assert.Equal(3, TestFiles.Lines(Path.Combine(dir, "out.log.txt")).Length);
    }

    [Fact]
    public void SimpleTT_SavesBinInPartsOf120Days()
    {
        var dir = TestFiles.NewDir();
        var t0 = new DateTime(2020, 5, 1, 12, 0, 0);
        var recs = new[] { (t0, 1.0, 10.5), (t0.AddSeconds(2), 2.0, -1.0), (t0.AddDays(200), 1.0, 3.0) };
        // Each record carries an OLE Automation time, a SBLID that matches a FlatRecord id in the
        // template, and a value.
        var bin = TestFiles.Write(dir, "p.bin", recs.SelectMany(r => new MyRecord(new Random()) { Time = r.Item1.ToOADate(), SBLID = r.Item2, Value = r.Item3 }.ToArr()).ToArray());
        var shablon = new List<FlatRecord> { new FlatRecord(1, "P5", "", 3, 1, -1), new FlatRecord(2, "P6", "", 4, 1, -1) };

        SimpleTT.SaveBinToTT(bin, Path.Combine(dir, "p.tt"), shablon);

        var parts = Directory.GetFiles(dir, "p-*.tt").OrderBy(p => p).ToArray();
        // Each part is named with a two-digit index and its first record's time. The third record
        // is 200 days on, so it opens part 01.
        Assert.Equal(new[] { "p-00-2020_05_01_12_00_00_000.tt", "p-01-" + t0.AddDays(200).ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".tt" }, parts.Select(Path.GetFileName));
        var (names, records) = TestFiles.ReadTT(parts[0]);
        Assert.Equal(new[] { "P5", "P6" }, names.Values);
        // Times in a part are counted from its first record (0 and 2 s), and the data bytes hold
        // the double value.
        Assert.Equal(new[] { (1, 0f, 10.5), (2, 2f, -1.0) }, records.Select(r => ((int)r.id, (float)Math.Round(r.time, 3), BitConverter.ToDouble(r.data, 0))));
        Assert.Single(TestFiles.ReadTT(parts[1]).records);
    }

    [Fact]
    public void StringWalker_TellsEscapedCharacters_IndentWriterIndents()
    {
        // The characters are a, \, ", b, \, \, ". Quote and backslash have no upper case, so the
        // result only shows that all seven are visited.
        var walker = new StringWalker("a\\\"b\\\\\"");
        var escaped = new StringBuilder();
        while (walker.MoveNext())
            escaped.Append(walker.IsEscaped ? char.ToUpper(walker.CurrentChar) : walker.CurrentChar);
        // The quote after one backslash is escaped; after an escaped backslash it is not.
        Assert.Equal("a\\\"b\\\\\"", escaped.ToString());
        // Index 2 is the quote after one backslash, and index 5 is the second backslash of the
        // pair. The closing quote is not escaped.
        Assert.Equal(new[] { false, false, true, false, false, true, false }, Walk("a\\\"b\\\\\""));

        var writer = new IndentWriter();
        writer.WriteLine("{");
        // Two Indent calls give the two leading spaces seen in the expected text.
        writer.Indent(); writer.Indent();
        writer.WriteLine("\"a\": 1");
        // Three UnIndent calls after two indents still leave "}" at column zero.
        writer.UnIndent(); writer.UnIndent(); writer.UnIndent();
        writer.WriteLine("}");
        Assert.Equal("{" + Environment.NewLine + "  \"a\": 1" + Environment.NewLine + "}" + Environment.NewLine, writer.ToString());
    }

    static bool[] Walk(string s)
    {
        var walker = new StringWalker(s);
        var res = new List<bool>();
        while (walker.MoveNext()) res.Add(walker.IsEscaped);
        return res.ToArray();
    }
}
