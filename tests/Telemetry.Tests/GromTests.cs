/*
 * Runs the СПНМ, МЗБН, ИКРЛ and АППК converters on generated .reg, .tlm2 and text recordings of
 * array 34, and checks what they write. Dir creates a directory, a template of the shared Vars
 * (array 34 with Words unless other arrays are given) and the Signs erfd. Array34 puts each value
 * at bit 15 of its 32-bit word with a distinct low tag, so reading below bit 15 would show up in
 * the results. Then Template_XML and Template_TFD are loaded and saved, and the Log is followed
 * into a window writer and its daily file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The bpla window's converters (МЗБН, СПНМ, ИКРЛ, АППК), called as the window calls them, and
/// the templates and rules beneath them.
/// </summary>
public class GromTests
{
    /// <summary>
    /// U1's coefficient 0.5 turns 0xFFF6 (-10) into -5. BIG is 32 bits wide, so it must be
    /// assembled from two words.
    /// </summary>
    static readonly (string, int, string, double, string, string)[] Vars =
    {
        ("U1", 16, "signed", 0.5, "DEC", "Напряжение"),
        ("FL", 16, "unsigned", 1, "HEX", "Признаки"),
        ("BIG", 32, "unsigned", 1, "HEX", "Составной"),
        ("S8", 8, "signed", 1, "DEC", "Байт"),
    };

    /// <summary>
    /// Every field starts at bit 15. BIG's entry for word 4 carries shift 16, so word 4 gives the
    /// high half and word 5 the low half.
    /// </summary>
    static readonly (int, string, int, int, int)[] Words =
    {
        (2, "U1", 15, 16, 0), (3, "FL", 15, 16, 0), (4, "BIG", 15, 16, 16), (5, "BIG", 15, 16, 0), (6, "S8", 15, 8, 0),
    };

    /// <summary>
    /// In FL, bit 0 is Готов and bits 4-6 are Режим. So 0x51 gives Готов = 1 and Режим = 5
    /// (Работа), and 0x50 gives Готов = 0 with Режим still 5.
    /// </summary>
    const string Signs = "<Var origName=\"FL\"><Bit index=\"0\" signalName=\"Готов\"/>" +
        "<Bitset name=\"Режим\" start=\"4\" len=\"3\" show=\"dec\"><State name=\"Выкл\" val=\"0\"/><State name=\"Работа\" val=\"5\"/></Bitset></Var>";

    /// <summary>
    /// Array 34 (header bits 15-22: mode 2, array 4) with t_vkl in word 1 and the values of the
    /// template's words 2-6 in bits 15-30.
    /// </summary>
    static uint[] Array34(uint t_vkl, uint u1, uint fl, uint big, uint s8)
    {
        // t_vkl counts 0.02 s, so 250 gives 5 s and 500 gives 10 s. The low tags 1, 2 and 0x21
        // onward must never reach a value.
        return new uint[] { (34u << 15) | 1, (t_vkl << 15) | 2, (u1 << 15) | 0x21, (fl << 15) | 0x22,
            ((big >> 16) << 15) | 0x23, ((big & 0xFFFF) << 15) | 0x24, (s8 << 15) | 0x25, 0x26, 0x27, 0x28, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x2E };
    }

    /// <summary>
    /// A 160-byte *.reg frame: 8 header bytes, then the 16 words.
    /// </summary>
    static byte[] RegFrame(uint[] words, ushort type = 0, uint time_ms = 0)
    {
        var frame = new byte[160];
        BitConverter.GetBytes(type).CopyTo(frame, 0);
        BitConverter.GetBytes((ushort)16).CopyTo(frame, 2);
        BitConverter.GetBytes(time_ms).CopyTo(frame, 4);
        TestFiles.Words(words).CopyTo(frame, 8);
        return frame;
    }

    /// <summary>
    /// This row layout is 0 = time, 1 = name and 2 = value. It returns the nth row for the name and
    /// throws if there are fewer.
    /// </summary>
    static string[] Row(List<string[]> csv, string name, int nth = 0)
    {
        return csv.Where(r => r[1] == name).ElementAt(nth);
    }

    static string Dir(out string tfd, out string erfd, params (int, (int, string, int, int, int)[])[] arrays)
    {
        var dir = TestFiles.NewDir();
        // Without arrays given, the template holds only array 34 with the shared Words.
        tfd = TestFiles.Tfd(dir, Vars, arrays.Length > 0 ? arrays : new[] { (34, Words) });
        erfd = TestFiles.Erfd(dir, Signs);
        return dir;
    }

    [Fact]
    public void Spnm_WritesTtBinCsvAndFlagLog()
    {
        var dir = Dir(out var tfd, out var erfd);
        var src = TestFiles.Write(dir, "f.reg", RegFrame(Array34(250, 0xFFF6, 0x51, 0x00010002, 0xFF)).Concat(RegFrame(Array34(500, 4, 0x50, 7, 1))).ToArray());
        var tt = Path.Combine(dir, "out.tt");

        var gspnm = new GROM_SPNM(src, tfd, erfd, tt);
        gspnm.Convert(true, true, true, true);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        // The fourth column is the raw word in hex, before the sign and coefficient are applied.
        Assert.Equal(new[] { "5", "U1", "-5", "0xFFF6" }, Row(csv, "U1").Take(4));
        // 0x0001 from word 4 and 0x0002 from word 5 give 0x00010002 = 65538.
        Assert.Equal("65538", Row(csv, "BIG")[2]);
        Assert.Equal("-1", Row(csv, "S8")[2]);
        Assert.Equal(new[] { "5", "Режим", "5", "", "", "Работа" }, Row(csv, "Режим").Take(6));
        Assert.Equal(new[] { "10", "U1", "2" }, Row(csv, "U1", 1).Take(3));
        // The second frame's FL of 0x50 clears bit 0.
        Assert.Equal("0", Row(csv, "Готов", 1)[2]);

        var log = TestFiles.Lines(Path.Combine(dir, "out.log"));
        Assert.Contains(log, l => l.EndsWith("FL/0 = 1 - (0x0051) Готов") && TestFiles.Num(l.Split('|')[0]) == 5);
        Assert.Contains(log, l => l.EndsWith("FL/0 = 0 - (0x0050) Готов"));
        Assert.Contains(log, l => l.EndsWith("FL/4-6 = 5 - (0x0051) Режим - Работа"));

        var (names, records) = TestFiles.ReadTT(tt);
        Assert.Contains("U1", names.Values);
        Assert.Contains("FL/00", names.Values);
        var u1 = names.First(n => n.Value == "U1").Key;
        Assert.Equal(new[] { 5f, 10f }, records.Where(r => r.id == u1).Select(r => r.time));
        // The .tt stores U1's raw word, little-endian, rather than the scaled -5.
        Assert.Equal(new byte[] { 0xF6, 0xFF }, records.First(r => r.id == u1).data);

        Assert.Equal(new[] { -5, 2.0 }, TestFiles.Bin(Path.Combine(dir, "out.bin")).Where(r => r.id == u1).Select(r => r.value));
        // Opening the .bin with no sharing succeeds only once the converter has closed it.
        using (new FileStream(Path.Combine(dir, "out.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        Assert.Contains("\"U1\"", File.ReadAllText(Path.Combine(dir, "out.bin.shbl"), TestFiles.Cp1251));
        Assert.Contains("ТМ №4", File.ReadAllText(Path.Combine(dir, "out.log.txt"), TestFiles.Cp1251));
        Assert.True(File.Exists(Path.Combine(dir, "out.decode_log")));
    }

    [Fact]
    public void Mzbn_AssemblesTheArrayFromItsCells()
    {
        var dir = Dir(out var tfd, out var erfd);
        // One 1020-byte frame: the cells of array 4 by the built-in table (1, 2, 50-63).
        var words = new uint[255];
        var arr = Array34(250, 0xFFF6, 0x51, 0x00010002, 0xFF);
        var cells = new[] { 1, 2, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63 };
        // Each word keeps the array's upper 24 bits, where the values from bit 15 live, and takes
        // its cell number in the low byte.
        for (int i = 0; i < 16; i++)
            words[i] = (arr[i] & 0xFFFFFF00) | (uint)cells[i];
        var src = TestFiles.Write(dir, "f.tlm2", TestFiles.Words(words));
        var tt = Path.Combine(dir, "out.tt");

        var gdbn = new GROM_MZBN(src, tfd, erfd, tt);
        gdbn.Convert(true, true, false, true);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        Assert.Equal(new[] { "5", "U1", "-5" }, Row(csv, "U1").Take(3));
        Assert.Equal("65538", Row(csv, "BIG")[2]);
        Assert.Contains("U1", TestFiles.ReadTT(tt).names.Values);
    }

    [Fact]
    public void Mzbn_ReadsBackTheArrayStructureItWrote()
    {
        var json = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arrays_addresses.json");
        // Deleting the file first makes the converter write its built-in table.
        File.Delete(json);
        var dir = Dir(out var tfd, out var erfd);
        var words = new uint[255];
        words[0] = (34u << 15) | 1; words[1] = (250u << 15) | 2;
        for (uint c = 64; c < 78; c++) words[c] = c;
        // Words 64-77 carry their own cell numbers in the low bits. Word 64 also carries 7 from
        // bit 15, which would be U1 = 3.5 if cell 64 were read.
        words[64] = (7u << 15) | 64;   // the first data word of array 4 when the table says cell 64
        var src = TestFiles.Write(dir, "f.tlm2", TestFiles.Words(words));

        new GROM_MZBN(src, tfd, erfd, Path.Combine(dir, "a.tt")).Convert(true, true, false, true);
        var written = File.ReadAllText(json);
        Assert.Contains("2018-06-22", written);
        // The built-in table wants cells 50-63 for array 4: nothing is assembled from 64-77.
        Assert.Empty(TestFiles.Csv(Path.Combine(dir, "a.csv")));

        // The same version, with array 4 moved to cells 64-77: read back, not rewritten.
        var table = Newtonsoft.Json.Linq.JObject.Parse(written);
        // The new entry is the array number 4, then cells 1 and 2 for words 0-1, then 64-77 for
        // words 2-15.
        table["Structure"][3] = new Newtonsoft.Json.Linq.JArray(new[] { 4, 1, 2 }.Concat(Enumerable.Range(64, 14)));
        var moved = table.ToString();
        File.WriteAllText(json, moved);
        new GROM_MZBN(src, tfd, erfd, Path.Combine(dir, "b.tt")).Convert(true, true, false, true);

        // The file must stay byte for byte as edited, and U1 must now come from cell 64: 7 × 0.5 =
        // 3.5.
        Assert.Equal(moved, File.ReadAllText(json));
        Assert.Equal("3,5", Row(TestFiles.Csv(Path.Combine(dir, "b.csv")), "U1")[2].Replace('.', ','));
        File.Delete(json);
    }

    [Fact]
    public void Ikrl_DecodesOneArrayALine()
    {
        var dir = Dir(out var tfd, out var erfd);
        var lines = new[] { Array34(250, 0xFFF6, 0x51, 0x00010002, 0xFF), Array34(300, 8, 0x50, 1, 2) }
            .Select(a => string.Join(" ", a.Select(w => w.ToString("X8"))));
        // Each line is one array of 16 eight-digit hex words, and the blank lines between arrays
        // must be skipped.
        var src = TestFiles.Write(dir, "f.txt", string.Join("\r\n\r\n", lines) + "\r\n");
        var tt = Path.Combine(dir, "out.tt");

        var gikrl = new GROM_IKRL(src, tfd, erfd, tt);
        gikrl.Convert(true, true, true, true);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        Assert.Equal(new[] { "5", "U1", "-5" }, Row(csv, "U1").Take(3));
        Assert.Equal(new[] { "6", "U1", "4" }, Row(csv, "U1", 1).Take(3));
        var (names, records) = TestFiles.ReadTT(tt);
        var u1 = names.First(n => n.Value == "U1").Key;
        Assert.Equal(new[] { 5f, 6f }, records.Where(r => r.id == u1).Select(r => r.time));
        Assert.Equal(2, TestFiles.Lines(Path.Combine(dir, "out.log.txt")).Length);
    }

    [Fact]
    public void Appk_TakesArrayNumberAndTimeFromTheFrameHeader()
    {
        var type1 = Words.ToArray();
        var dir = Dir(out var tfd, out var erfd, (0x112, type1), (0x201, type1));
        var a1 = Array34(0, 0xFFF6, 0x51, 3, 1);
        a1[0] = 0x1200;                       // type 1: 0x100 + bits 8-15 of word 0
        var a2 = Array34(0, 10, 0, 4, 2);
        // Bits 8-9 of 0x100 are 1, which gives array 0x201. The earlier 0x1200 has 0x12 in bits
        // 8-15, which gives 0x112.
        a2[0] = 0; a2[1] = 0x100;             // type 2: 0x200 + bits 8-9 of word 1
        var src = TestFiles.Write(dir, "f.reg", RegFrame(a1, 1, 1500).Concat(RegFrame(a2, 2, 2250)).ToArray());
        var tt = Path.Combine(dir, "out.tt");

        var gappk = new GROM_APPK(src, tfd, erfd, tt);
        gappk.Convert(true, true, true, true);

        var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
        // Time is the header's milliseconds, 1500 giving 1.5 s, because t_vkl is 0 here. The
        // second U1 is 10 × 0.5 = 5.
        Assert.Equal(new[] { "1.5", "U1", "-5" }, Row(csv, "U1").Take(3).Select(s => s.Replace(',', '.')));
        Assert.Equal(new[] { "2.25", "U1", "5" }, Row(csv, "U1", 1).Take(3).Select(s => s.Replace(',', '.')));
        var (names, records) = TestFiles.ReadTT(tt);
        var big = names.First(n => n.Value == "BIG").Key;
        Assert.Equal(new[] { 1.5f, 2.25f }, records.Where(r => r.id == big).Select(r => r.time));
    }

    [Fact]
    public void Appk_FrameOfUnknownTypeStopsTheConversion()
    {
        var dir = Dir(out var tfd, out var erfd, (0x112, Words));
        var src = TestFiles.Write(dir, "f.reg", RegFrame(Array34(0, 1, 1, 1, 1), 3, 100));

        // The thrown type must be exactly Exception, and its message names the frame type, 3.
        var ex = Assert.Throws<Exception>(() => new GROM_APPK(src, tfd, erfd, Path.Combine(dir, "out.tt")).Convert(true, true, false, true));
        Assert.Contains("неизвестный тип массива АППК - 3", ex.Message);
    }

    [Fact]
    public void Parse_Array_TimerWrapAndMzbn400Repacking()
    {
        // The 16-bit t_vkl wraps from 0xFFF0 to 0x0010: with overflow watching the high word is
        // carried (0x10010 * 0.02 s), without it time falls back to 0.32 s.
        foreach (var check in new[] { true, false })
        {
            var dir = Dir(out var tfd, out var erfd);
            var src = TestFiles.Write(dir, "f.reg", RegFrame(Array34(0xFFF0, 1, 0, 0, 0)).Concat(RegFrame(Array34(0x10, 2, 0, 0, 0))).ToArray());
            new GROM_SPNM(src, tfd, erfd, Path.Combine(dir, "out.tt")).Convert(true, true, false, check);
            var second = TestFiles.Num(Row(TestFiles.Csv(Path.Combine(dir, "out.csv")), "U1", 1)[0]);
            // With the watch on, 1310.72 s is expected; without it, 0.32 s.
            Assert.Equal(check ? 0x10010 * 0.02 : 0x10 * 0.02, second, 2);
        }

        // МЗБН-400 (array 14): the 16-bit fields of words 3-15 are read as a byte stream, a
        // repeated 0x10 byte is dropped, and the stream is read back in byte pairs.
        {
            var dir = Dir(out var tfd, out var erfd, (14, new[] { (3, "U1", 15, 16, 0), (4, "FL", 15, 16, 0), (5, "BIG", 15, 16, 0) }));
            var words = new uint[16];
            words[0] = 14u << 15;
            // Read low byte first, these fields give 10 20 10 10 01 02. Dropping one doubled 10
            // leaves 10 20 10 01 02, whose pairs are 0x1020 and 0x1001, then 02 with the next
            // word's 00, giving 0x0200.
            words[3] = 0x2010u << 15; words[4] = 0x1010u << 15; words[5] = 0x0201u << 15;
            var src = TestFiles.Write(dir, "f.reg", RegFrame(words));
            new GROM_SPNM(src, tfd, erfd, Path.Combine(dir, "out.tt")).Convert(true, true, false, true);
            var csv = TestFiles.Csv(Path.Combine(dir, "out.csv"));
            Assert.Equal("0x1020", Row(csv, "U1")[3]);
            Assert.Equal("0x1001", Row(csv, "FL")[3]);
            Assert.Equal("0x0200", Row(csv, "BIG")[3]);
        }
    }

    [Fact]
    public void Templates_LoadAndSaveTfdAndErfd()
    {
        var dir = Dir(out var tfd, out var erfd);
        var t = new Template_XML(tfd, erfd);
        // The loaded list keeps the order of the .tfd.
        Assert.Equal(new[] { "U1", "FL", "BIG", "S8" }, t.Variables_List.Select(v => v.Name));
        var fl = t.Variables_Dictionary_Name["FL"];
        Assert.Equal("Готов", fl.Bits.Single().Name);
        Assert.Equal("Работа", fl.BitSets.Single().Values[5]);
        // The array is indexed by word number, and word 4 holds only the BIG entry.
        Assert.Equal("BIG", t.Arrays_Dictionary_Number[34][4].Single().Var.Name);

        var shbl = Path.Combine(dir, "t.shbl");
        t.Write_Shbl(shbl);
        Assert.Equal("5;\"FL/0\";\"Готов\";3;1", TestFiles.Lines(shbl)[4]);

        var tfd2 = Path.Combine(dir, "copy.tfd");
        var erfd2 = Path.Combine(dir, "copy.erfd");
        Template_XML.Save_To_XML(tfd2, erfd2, t.Variables_List, t.Arrays_List);
        var t2 = new Template_XML(tfd2, erfd2);
        // After saving, the variables come back sorted by name, while U1's coefficient and BIG's
        // two words survive.
        Assert.Equal(new[] { "BIG", "FL", "S8", "U1" }, t2.Variables_List.Select(v => v.Name));
        Assert.Equal(0.5, t2.Variables_Dictionary_Name["U1"].Coeff);
        Assert.Equal(new[] { 4, 5 }, t2.Arrays_Dictionary_Number[34].Variables_List.Where(w => w.Var.Name == "BIG").Select(w => w.Number));
        Assert.Equal("Выкл", t2.Variables_Dictionary_Name["FL"].BitSets.Single().Values[0]);

        var tfd_pair = new Template_TFD(tfd, erfd);
        Assert.Equal(34, tfd_pair.Find_Array(34).Get_Number());
        Assert.Equal("U1", tfd_pair.Find_Array(34)[2].name);
        // A number with no array gives an array whose Get_Number is -1, not null.
        Assert.Equal(-1, tfd_pair.Find_Array(7).Get_Number());
        Assert.Equal(34, tfd_pair.Find_Sign_Array(34).Get_Number());

        // FL in two arrays: each sign array has its own word, with the template's signs.
        Dir(out var tfd3, out var erfd3, (34, Words), (35, new[] { (7, "FL", 0, 16, 0) }));
        var tfd_pair3 = new Template_TFD(tfd3, erfd3);
        // FL starts at bit 15 in array 34 and at bit 0 in array 35. Each sign array keeps its own
        // start, and both carry the erfd signs.
        Assert.Equal((15, 0), ((int)tfd_pair3.Find_Sign_Array(34)[3].beg, (int)tfd_pair3.Find_Sign_Array(35)[7].beg));
        Assert.Equal("Готов", tfd_pair3.Find_Sign_Array(35)[7].signs[0].name);
    }

    [Fact]
    public void Log_ShowsTheRunInTheWindowsWriterAndTheDailyFile()
    {
        var dir = Dir(out var tfd, out var erfd);
        var src = TestFiles.Write(dir, "f.reg", RegFrame(Array34(250, 1, 0, 0, 0)));
        var pane = new List<string>();
        Log.Init();
        // Every line the Log emits during the run is also passed to pane.Add.
        Log.Add_Writer(pane.Add);
        new GROM_SPNM(src, tfd, erfd, Path.Combine(dir, "out.tt")).Convert(true, false, false, true);
        Log.Close();

        Assert.Contains(pane, l => l.EndsWith(" Всего разобрано кадров: 1"));
        // The daily file lies under ./logs relative to the current directory, in a month folder
        // named after today.
        var file = Path.Combine("./logs", DateTime.Now.ToString("yyyy-MM"), string.Format("log_{0:yyyy-MM-dd}.txt", DateTime.Now));
        var lines = TestFiles.Lines(file);
        // The count of 4 is the four variables of Vars.
        Assert.Contains(lines, l => l.EndsWith(" Загружено параметров: 4"));
        Assert.Contains(lines, l => l.Contains("Завершение работы"));
    }
}
