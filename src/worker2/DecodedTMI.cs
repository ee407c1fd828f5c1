/*
 * Reads a KDR file as 512-byte frames, checks each MCI's DKS sum and its sequence nibble, and
 * routes it by bits of SD[2] to the PM, RS, MPD or RMPD decoders. Those decoders look parameters
 * up in the ShablonMain tree and append (time, flat number, value) triples of doubles to a
 * temporary .bin file. Work drives a whole run: OpenShablon must be called first in modes 1–5,
 * then Decode fills the .bin file and the counters, and Settings.PROT_MODE picks what follows:
 * sorting and repeat removal through SortTMI, a text listing, a CSV table, a binary copy, or
 * statistics. In modes 6–8 the decoders only count and, in 7–8, dump hex lines to four side files,
 * and WriteStatistic reports the counters and the trimmed time range kept by TMI_DT_STAT. MPD and
 * RMPD packets span several MCIs, so their partial data lives in instance buffers between calls,
 * and Decode clears those buffers at the start of every file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace worker2
{
	/// <summary>
	/// Per-run results are public fields that callers read after Work; Decode resets all of them,
	/// so one instance can process several files in turn.
	/// </summary>
	public class DecodedTMI : IDisposable
	{
		/// <summary>
		/// Collects sampled BSHV seconds of DKS-valid MCIs during Decode, but only in modes 6–8,
		/// because isStartStat is never set in other modes; Decode replaces it with a fresh
		/// instance for every file.
		/// </summary>
		private TMI_DT_STAT TimeStat = new TMI_DT_STAT("");

		public ulong MaxBSHVinFile;
        public ulong MinBSHVinFile = UInt64.MaxValue;
        
        /// <summary>
        /// Frame count of the last Decode; every 512-byte block read is counted, whether or not its
        /// MCIs pass the DKS check.
        /// </summary>
        public long KadrovVFaile;
		/// <summary>
		/// MCIs whose TestDKS failed; they still go to StatPM or StatRS with IncreaseGlobalStat
		/// false, so they appear in hex dumps but never in the type counters.
		/// </summary>
		public long BadDKSMCI;
		/// <summary>
		/// Counts MCIs whose top nibble of SD[0] is not the previous nibble plus one; a 15 followed
		/// by 0 counts as in order.
		/// </summary>
		public long RazrivovPosledovatelnosti;
		public long NumOfRSInFile;
		public long NumOfPMInFile;
		public long NumOfMPDInFile;
		/// <summary>
		/// Sum of MPD payload lengths in words; WriteStatistic doubles it when it prints bytes.
		/// </summary>
		public long ObjemMPD;
		public long NumOfRMPD_1_2InFile;
		/// <summary>
		/// Sum of RMPD header lengths in words, doubled for printing like ObjemMPD.
		/// </summary>
		public long ObjemRMPD_1_2;

		/// <summary>
		/// Indexed by the 8-bit MPD number, the high byte of the third header word, hence 256
		/// slots; MPDObjemCounters sums payload words per number.
		/// </summary>
		public long[] MPDCounters = new long[256];
		public long[] MPDObjemCounters = new long[256];
		/// <summary>
		/// Indexed by the 6-bit RMPD type from bits 10–15 of the buffered header word, hence 64
		/// slots.
		/// </summary>
		public long[] RMPD_1_2Counters = new long[64];
		public long[] RMPD_1_2ObjemCounters = new long[64];
		/// <summary>
		/// RS counts by the 3-bit type in SD[2] bits 7–9 and, in RSTypeNumCounters, by type and the
		/// 6-bit number in bits 10–15; the array sizes match those field widths.
		/// </summary>
		public long[] RSTypeCounters = new long[8];
		public long[,] RSTypeNumCounters = new long[8, 64];
		/// <summary>
		/// Indexed by the 9-bit value (word &amp; 0xFF80) &gt;&gt; 7 taken from each of a PM's ten
		/// entries, so every index fits the 512 slots.
		/// </summary>
		public long[] PMCounters = new long[512];

		/// <summary>
		/// Sorting and repeat-removal helper used by Work; every sort call is also given
		/// KDRFilename.
		/// </summary>
		public SortTMI SRT = new SortTMI();

		/// <summary>
		/// Stream to SourceBinFileName, opened and closed by Decode; bw receives the three-double
		/// records written by WriteToBin.
		/// </summary>
		FileStream fs;
		BinaryWriter bw;
		BinaryReader br;
		/// <summary>
		/// Dump writers for modes 7–8; they are valid only between InitHEXFiles and CloseHEXFiles.
		/// </summary>
		private StreamWriter _hexOut;
		private StreamWriter _hex2Out;
		private StreamWriter _hexmpdOut;
		private StreamWriter _hexrmpd_1_2Out;
		/// <summary>
		/// Template set by OpenShablon; the decoders walk its Tree and index its Flat list by flat
		/// number minus one.
		/// </summary>
		private ShablonMain _sbl;

		public string KDRFilename;
		public string ShablonFilename;
		public SHABLON_MODE ShablonMode;
		public string SourceBinFileName;
		public string OutBinFileName;
		public string OutTXTFileName;

		/// <summary>
		/// Epoch for all decoded times: a time is this date plus the BSHV seconds plus 100 ms per
		/// takt unit.
		/// </summary>
		static private DateTime _y2000 = new DateTime(2000, 1, 1, 0, 0, 0, 0);

		/// <summary>
		/// Buffer length and carried remainder for ParseMPD_Old, kept apart from the mpd_buf_*
		/// state that ParseMPD uses.
		/// </summary>
		private ushort Len_rs;
		private int Ost;
		/// <summary>
		/// Reassembly buffer for MPD packets spread over several MCIs; each MCI appends 28 words at
		/// mpd_buf_cursor, and parsed packets are shifted out from the front.
		/// </summary>
		private readonly TMPDBuf buf_mpd = new TMPDBuf();
        /// <summary>
        /// Number of valid words in buf_mpd; zero means no partial packet is pending.
        /// </summary>
        private ushort mpd_buf_cursor;
        /// <summary>
        /// Words still missing for the packet at the front of buf_mpd; zero means that packet is
        /// complete.
        /// </summary>
        private ushort mpd_buf_ostatok;
        /// <summary>
        /// Payload length in words of the packet at the front of buf_mpd, read from bits 2–7 of its
        /// third word.
        /// </summary>
        private ushort mpd_buf_mas_len;
		/// <summary>
		/// Flat numbers recorded by WriteToBin in modes 1–3; DecodeToTXT lists them and
		/// DecodeToTable turns them into columns, both after sorting them.
		/// </summary>
		private readonly MySortedSet UsedParams = new MySortedSet();

		/// <summary>
		/// Closes only fs and swallows any error; Decode already closes fs when it finishes
		/// normally, so this matters when Decode throws midway.
		/// </summary>
		public void Dispose()
		{
			if (fs != null) try
				{
					fs.Close();
				}
				catch (Exception)
				{
				}
		}

		/// <summary>
		/// Chooses how many buffers SortTMI_ gets: a fixed NUM_OF_FILE_BUF wins; otherwise the file
		/// size is divided by ALLOWED_MEMORY_SIZE kilobytes and rounded up; otherwise the default
		/// is used.
		/// </summary>
		private int CalcSortParam(string FileName)
		{
			if (Settings.NUM_OF_FILE_BUF > 0)
				return Settings.NUM_OF_FILE_BUF;
			if (Settings.ALLOWED_MEMORY_SIZE > 0)
			{
				FileInfo fi = new FileInfo(FileName);
				Int32 d = Settings.ALLOWED_MEMORY_SIZE;
				// For example, a 10 485 760-byte file with ALLOWED_MEMORY_SIZE 4096 gives 10485760
				// / 4194304 = 2.5, rounded up to 3; an empty file gives 0, which is raised to 1
				// below.
				int g = Convert.ToInt32(Math.Ceiling((fi.Length * 1d) / (d * 1024d)));
				if (g <= 0)
					g = 1;
				return g;
			}
			return Settings.DEFAULT_NUM_OF_FILE_BUF;
		}

		// На выход после выполнения функции Work в OutBinFileName лежит имя выходного файла в бинарном формате;
		// В OutTXTFileName лежит имя выходного файла в текстовом формате
		public void Work()
		{
			// A run goes ahead only with a template whose tree and flat lists both have entries,
			// except in modes 6–8, which count packets and do not look parameters up.
			bool isShablon = false;
			if (_sbl != null)
			{
				if (_sbl.Tree.V.Count > 0 & _sbl.Flat.V.Count > 0)
				{
					isShablon = true;
				}
			}
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				isShablon = true;
			}
			bool isKDRFile = false;
			// SourceBinFileName is set only if the KDR file exists; otherwise isKDRFile stays
			// false and Work does nothing.
			if (KDRFilename != null)
			{
				FileInfo fi = new FileInfo(KDRFilename);
				if (fi.Exists)
				{
					var di = new DirectoryInfo(Settings.TEMP_DIR);

					if (!di.Exists)
					{
						di.Create();
					}

					// The extension is stripped and the parts are joined by plain concatenation,
					// so any path separator must already end TEMP_DIR.
					SourceBinFileName = Settings.TEMP_DIR + fi.Name.Substring(0, fi.Name.LastIndexOf(fi.Extension, StringComparison.Ordinal)) + ".bin";
					isKDRFile = true;
				}
			}

			if ((isShablon) & (isKDRFile))
			{
				// Decode must run first, because it fills SourceBinFileName and the counters that
				// every branch below reads.
				Decode();
				int sortparam;
				switch (Settings.PROT_MODE)
				{
					// Mode 1 writes the text listing in decode order without sorting, then deletes
					// the temporary .bin file.
					case 1: //бин -> текст
						OutBinFileName = SourceBinFileName;
						if (Settings.VALUE_REPEAT_MODE == 1)
						{
							SRT.DeleteValueRepeatWithNoSort(OutBinFileName);
						}
						DecodeToTXT(OutBinFileName);
						FileInfo temp = new FileInfo(SourceBinFileName);
						temp.Delete();
						break;
					case 2://бин(кадр) -> сорт-бин(кадр) -> бин -> текст
						// Mode 2 sorts the decoded file, with a buffer count sized from its
						// length, before the repeat filters and the text listing.
						sortparam = CalcSortParam(SourceBinFileName);

						OutBinFileName = SortTMIFile(sortparam, SourceBinFileName);
						// The equal-repeat filter always runs first; with value-repeat removal on,
						// the file is re-sorted with SortTMI_byParam, passed to DeleteValueRepeat,
						// sorted again by SortTMIFile, and the intermediate file is removed.
						if ((Settings.EQUAL_REPEAT_MODE == 1) || (Settings.VALUE_REPEAT_MODE == 1))
						{
							SRT.DeleteEqualRepeat(OutBinFileName);
							if (Settings.VALUE_REPEAT_MODE == 1)
							{
								string tmpname = SRT.SortTMI_byParam(OutBinFileName, CalcSortParam(OutBinFileName), KDRFilename);
								SRT.DeleteValueRepeat(tmpname);
								OutBinFileName = SortTMIFile(CalcSortParam(tmpname), tmpname);
								FileInfo fi1 = new FileInfo(tmpname);
								if (fi1.Exists)
								{
									fi1.Delete();
								}
							}
						}
						// After DecodeToTXT both the unsorted source and the final sorted file are
						// deleted, leaving only the text output.
						DecodeToTXT(OutBinFileName);
						FileInfo temp2 = new FileInfo(SourceBinFileName);
						temp2.Delete();
						FileInfo temp3 = new FileInfo(OutBinFileName);
						temp3.Delete();
						break;
					case 3:
						// 3 - табличная форма
						sortparam = CalcSortParam(SourceBinFileName);
						OutBinFileName = SortTMIFile(sortparam, SourceBinFileName);
						//Сортирую вариант, на случай надобности удалить равноповторяемости
						if ((Settings.EQUAL_REPEAT_MODE == 1) || (Settings.VALUE_REPEAT_MODE == 1))
						{
							SRT.DeleteEqualRepeat(OutBinFileName);
							//если надо, сортирую по параметрам, для удаления равноповторяемости
							if (Settings.VALUE_REPEAT_MODE == 1)
							{
								string tmpname = SRT.SortTMI_byParam(OutBinFileName, CalcSortParam(OutBinFileName), KDRFilename);
								SRT.DeleteValueRepeat(tmpname);
								OutBinFileName = SortTMIFile(CalcSortParam(tmpname), tmpname);
								FileInfo fi1 = new FileInfo(tmpname);
								if (fi1.Exists)
								{
									fi1.Delete();
								}
							}
						}


						// DecodeToTable reads OutBinFileName, which must be the final time-sorted
						// file, because it builds rows from runs of equal time.
						DecodeToTable();
						FileInfo temp4 = new FileInfo(SourceBinFileName);
						temp4.Delete();
						FileInfo temp5 = new FileInfo(OutBinFileName);
						temp5.Delete();
						break;

					// Mode 4 keeps the unsorted binary triples as the result and moves the .bin
					// file from TEMP_DIR to sit next to the KDR file, unless the caller supplied
					// OutTXTFileName.
					case 4: //бин - выходной
						OutBinFileName = SourceBinFileName;
						// 4 - не табличная форма
						var fi5 = new FileInfo(KDRFilename);

						if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
						{
							OutTXTFileName = fi5.FullName.Substring(0, fi5.FullName.LastIndexOf(fi5.Extension, StringComparison.Ordinal)) + ".bin";
						}

						// Equal names mean the file is already in place; otherwise any old target
						// is removed first, because MoveTo fails when the destination exists.
						if (OutTXTFileName != OutBinFileName)
						{
							fi5 = new FileInfo(OutTXTFileName);
							if (fi5.Exists)
							{
								fi5.Delete();
							}
							fi5 = new FileInfo(OutBinFileName);
							fi5.MoveTo(OutTXTFileName);
							fi5 = new FileInfo(SourceBinFileName);
							fi5.Delete();
						}

						// Mode 4 lies outside 6–8, so isShablon can only have come from the
						// template check and _sbl is non-null here; the flat list is saved beside
						// the output as .shbl.
						_sbl.Flat.SaveToFile(OutTXTFileName + ".shbl");

						switch (Settings.TIME_MODE)
						{
							case 2:
								// TIME_MODE 2 rewrites the stored times in place, from days to
								// seconds; other time modes leave them as OADate.
								ReWriteTimeAsBSHV(OutTXTFileName);

								break;
						}

						break;
					case 5: //бин - выходной
						// 5 - не табличная форма с сортировкой
						sortparam = CalcSortParam(SourceBinFileName);
						// Mode 5 is mode 4 with the sorting and repeat removal of mode 2 applied
						// before the move.
						OutBinFileName = SortTMIFile(sortparam, SourceBinFileName);

						//Сортирую вариант, на случай надобности удалить равноповторяемости
						if ((Settings.EQUAL_REPEAT_MODE == 1) || (Settings.VALUE_REPEAT_MODE == 1))
						{
							SRT.DeleteEqualRepeat(OutBinFileName);
							//если надо, сортирую по параметрам, для удаления равноповторяемости
							if (Settings.VALUE_REPEAT_MODE == 1)
							{
								string tmpname = SRT.SortTMI_byParam(OutBinFileName, CalcSortParam(OutBinFileName), KDRFilename);
								SRT.DeleteValueRepeat(tmpname);
								OutBinFileName = SortTMIFile(CalcSortParam(tmpname), tmpname);
								FileInfo fi1 = new FileInfo(tmpname);
								if (fi1.Exists)
								{
									fi1.Delete();
								}
							}
						}

						var fi6 = new FileInfo(KDRFilename);

						if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
						{
							OutTXTFileName = fi6.FullName.Substring(0, fi6.FullName.LastIndexOf(fi6.Extension, StringComparison.Ordinal)) + ".bin";
						}

						if (OutTXTFileName != OutBinFileName)
						{
							fi6 = new FileInfo(OutTXTFileName);
							if (fi6.Exists)
							{
								fi6.Delete();
							}
							fi6 = new FileInfo(OutBinFileName);
							fi6.MoveTo(OutTXTFileName);
							fi6 = new FileInfo(SourceBinFileName);
							fi6.Delete();
							fi6 = new FileInfo(OutBinFileName);
							fi6.Delete();
						}

						if (_sbl != null)
						{
							_sbl.Flat.SaveToFile(OutTXTFileName + ".shbl");
						}

						switch (Settings.TIME_MODE)
						{
							case 2:
								ReWriteTimeAsBSHV(OutTXTFileName);

								break;
						}

						break;
					// Modes 6 and 8 only write statistics; mode 7 has no case here, so its output
					// is the hex dumps written during Decode.
					case 6:
						WriteStatistic();
						break;
					case 8:
						//Записать таблицу кадровой статистики
						WriteStatistic();
						break;
				}
			}
		}

		/// <summary>
		/// Rewrites every record of a MyRecord file into a temporary file named with a trailing
		/// underscore, then replaces the original; a file shorter than one record is left
		/// unchanged.
		/// </summary>
		public void ReWriteTimeAsBSHV(string InFileName)
		{
			var mfIn = new MyFile(InFileName, FileMode.Open);

			if (mfIn.fs.Length >= MyRecord.ELEM_SIZE)
			{
				var mfOut = new MyFile(InFileName + "_", FileMode.Create);
				while (mfIn.fs.Position < mfIn.fs.Length)
				{
					var rec = new MyRecord(ref mfIn.br);
					// Subtracts 36526 and converts days to seconds: a Time of 36527.5 becomes 1.5
					// × 86400 = 129600.
					rec.Time = (rec.Time - 36526) * 24 * 60 * 60;
					mfOut.bw.Write(rec.ToArr());
				}

				mfIn.Close();
				mfOut.Close();
				FileInfo fiIn = new FileInfo(InFileName);
				if (fiIn.Exists)
				{
					fiIn.Delete();
				}
				fiIn = new FileInfo(InFileName + "_");
				fiIn.MoveTo(InFileName);
			}
			else
				mfIn.Close();
		}

		/// <summary>
		/// Must be called before Work in modes 1–5; the loaded template supplies both the lookup
		/// tree and the flat list that output names come from.
		/// </summary>
		public void OpenShablon(string fileName, SHABLON_MODE mode)
		{
			ShablonFilename = fileName;
			ShablonMode = mode;
			_sbl = new ShablonMain(fileName, mode);
		}

		/// <summary>
		/// Clamps the buffer count to at least 1 before delegating, and returns the name of the
		/// sorted file.
		/// </summary>
		private string SortTMIFile(int bufCount, string srcFileName)
		{
			if (bufCount < 1)
				bufCount = 1;
			string s = SRT.SortTMI_(srcFileName, bufCount, KDRFilename);
			return s;
		}

		/// <summary>
		/// Writes a CSV table with one column per used parameter and one row per distinct time.
		/// Each cell keeps the last value seen for its parameter, so a row shows the latest known
		/// state up to that time, and parameters not yet seen show a placeholder.
		/// </summary>
		public void DecodeToTable()
		{
			var fi = new FileInfo(OutBinFileName);
			var mf = new MyFile(OutBinFileName, FileMode.Open);

			var file = new FileInfo(KDRFilename);
			StreamWriter sw;

			// The output goes next to the KDR file as _table.csv, or is appended to a
			// caller-chosen OutTXTFileName when SAVE_PROTOCOL_TO_PARAMETER_FILE is set.
			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				OutTXTFileName = file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + "_table.csv";

				FileStream fsOut = new FileStream(OutTXTFileName, FileMode.Create);
				sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(OutTXTFileName, FileMode.OpenOrCreate);
				sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				sw.BaseStream.Position = sw.BaseStream.Length;
			}

			// The writer is opened before this check, so an empty input still creates or truncates
			// the output file.
			if (!fi.Exists || fi.Length == 0)
			{
				mf.Close();
				sw.Close();
				return;
			}

			List<string> tableParams = new List<string>();
			List<int> flatNums = new List<int>();
			sw.Write("Время" + Settings.TableColumnDelimeter);

			// Column order follows the sorted flat numbers; flatNums maps a flat number to its
			// column by its position in the list.
			UsedParams.Sort();
			foreach (int n in UsedParams)
			{
				tableParams.Add("Параметр не выдавался");
				// Flat numbers are one-based, hence n - 1.
				sw.Write("{0}" + Settings.TableColumnDelimeter, _sbl.Flat.V[n - 1].Name);
				flatNums.Add(n);
			}
			sw.WriteLine("");

			// NaN marks that no record has been read yet, so no row is written before the first
			// value is stored.
			double PrevTime = double.NaN;
			DateTime Y2000 = new DateTime(2000, 1, 1, 00, 00, 00);
			DateTime Y1900 = new DateTime(1899, 12, 30, 0, 0, 0, 0);

			while (mf.fs.Position < mf.fs.Length)
			{
				var rec = new MyRecord(ref mf.br);
				// Every SBLID in this file was added to UsedParams by WriteToBin in modes 1–3, so
				// the IndexOf lookups below find its column.
				FlatRecord flr = _sbl.Flat.V[(int)rec.SBLID - 1];

				// A row for the previous time is written as soon as the time changes and before
				// the current value is stored, so each row holds the values up to and including
				// that earlier time; this relies on the input being sorted by time.
				if (Math.Abs(PrevTime - rec.Time) > 0 && !PrevTime.Equals(double.NaN))
				{
					string s = "";
					foreach (string t in tableParams)
						s += String.Format("{0}" + Settings.TableColumnDelimeter, t);

					string TimeAsString;
					switch (Settings.TIME_MODE)
					{
						case 1:
							// Time is in OADate days from 1899-12-30; multiplying by 86 400 000
							// gives milliseconds.
							TimeAsString = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
								Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24)));
							break;
						case 2:
							// Mode 2 prints seconds since 2000-01-01: a time of 36526.5 days lands
							// at noon on that day and prints 43200.
							DateTime res = Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24));
							TimeSpan spBshv = new TimeSpan(res.Ticks - Y2000.Ticks);
							TimeAsString = String.Format("{0}", spBshv.Ticks / 10000000d);
							break;
						default:
							TimeAsString = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
								Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24)));
							break;
					}

					sw.WriteLine("{0}" + Settings.TableColumnDelimeter + "{1}", TimeAsString, s);
				}
				switch (flr.Format)
				{
					case (int)DecodeMode.SHEX:
						// Values above 0xFFFF get eight hex digits and others get four: 4660
						// prints 0x1234, and 70000 prints 0x00011170.
						if (rec.Value > 65535)
							tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0x{0:X8}", Convert.ToInt64(rec.Value));
						else
							tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0x{0:X4}", Convert.ToInt32(rec.Value));
						break;
					case (int)DecodeMode.BIN:
						// The binary digits are padded to the next of 4, 8, 16, 32 or 64: 5 is
						// "101", three digits, so it prints 0b0101; 300 has nine digits and is
						// padded to 16.
						string res = Convert.ToString(Convert.ToInt64(rec.Value), 2); //binary
						int len = res.Length;
						if (len < 4)
						{
							len = 4;
						}
						else if (len < 8)
						{
							len = 8;
						}
						else if (len < 16)
						{
							len = 16;
						}
						else if (len < 32)
						{
							len = 32;
						}
						else if (len < 64)
						{
							len = 64;
						}
						tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0b{0}", res.PadLeft(len, '0'));
						break;
					case (int)DecodeMode.OCT:
						// Convert.ToInt64 rounds the double to the nearest integer before octal
						// formatting.
						tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0o{0}", Convert.ToString(Convert.ToInt64(rec.Value), 8)); //octal
						break;
					case (int)DecodeMode.DEC:
						tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("{0:D}", Convert.ToInt64(rec.Value));
						break;
					case (int)DecodeMode.FLOAT:
						tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("{0:G}", rec.Value);
						break;
					case (int)DecodeMode.ASIS:
						tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("{0}", rec.Value);
						break;
					default:
						//Default = shex
						if (rec.Value > 65535)
							tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0x{0:X8}", Convert.ToInt64(rec.Value));
						else
							tableParams[flatNums.IndexOf((int)rec.SBLID)] = String.Format("0x{0:X4}", Convert.ToInt32(rec.Value));
						break;
				}

				PrevTime = rec.Time;
			}
			// The last run of equal time never meets a time change inside the loop, so its row is
			// written here.
			String ss = "";
			foreach (string t in tableParams)
				ss += string.Format("{0}" + Settings.TableColumnDelimeter, t);

			if (!double.IsNaN(PrevTime))
			{
				string TimeAsString;
				switch (Settings.TIME_MODE)
				{
					case 1:
						TimeAsString = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
							Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24)));
						break;
					case 2:
						DateTime res = Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24));
						TimeSpan spBshv = new TimeSpan(res.Ticks - Y2000.Ticks);
						TimeAsString = String.Format("{0}", spBshv.Ticks / 10000000d);
						break;
					default:
						TimeAsString = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
							Y1900.AddMilliseconds(PrevTime * (1000 * 60 * 60 * 24)));
						break;
				}
				sw.WriteLine("{0}" + Settings.TableColumnDelimeter + "{1}", TimeAsString, ss);
			}
			mf.Close();
			sw.Close();
		}


		/// <summary>
		/// Writes a text protocol: optional header blocks listing all template parameters and the
		/// ones actually found, then one line per record with time, name, formatted value and,
		/// optionally, the template comment.
		/// </summary>
		public void DecodeToTXT(string fileName)
		{
			DateTime t1 = DateTime.Now;

			var fi = new FileInfo(fileName);
			var mf = new MyFile(fileName, FileMode.Open);
			var file = new FileInfo(KDRFilename);
			StreamWriter sw;
			string res = "";

			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				OutTXTFileName = file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + ".txt";

				FileStream fsOut = new FileStream(OutTXTFileName, FileMode.Create);
				sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(OutTXTFileName, FileMode.OpenOrCreate);
				sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				sw.BaseStream.Position = sw.BaseStream.Length;
			}

			// As in DecodeToTable, the output is created or truncated before an empty input
			// returns.
			if (!fi.Exists || fi.Length == 0)
			{
				mf.Close();
				sw.Close();
				return;
			}

			if (!Settings.DISABLE_HEADER_ALL_PARAMS)
			{
				res += "//-----------------------------------------------\n";
				res += "//Перечень параметров использованных при анализе:\n";
				res += "//-----------------------------------------------\n";
				// Lists every flat entry of the template, whether or not it occurred in the data.
				for (int i = 0; i < _sbl.Flat.V.Count; i++)
				{
					res += string.Format("//\t{0}\t-\t{1}\n", _sbl.Flat.V[i].Name, _sbl.Flat.V[i].Comment);
				}

				res += "//-----------------------------------------------\n";
			}

			if (!Settings.DISABLE_HEADER_FOUNDED_PARAMS)
			{
				res += "//Перечень найденых параметров:\n";
				res += "//-----------------------------------------------\n";

				// Only parameters that produced records in modes 1–3 appear in this list.
				UsedParams.Sort();
				foreach (int n in UsedParams)
				{
					res += string.Format("//\t{0}\t-\t{1}\n", _sbl.Flat.V[n - 1].Name, _sbl.Flat.V[n - 1].Comment);
				}

				res += "//-----------------------------------------------\n";
			}
			sw.Write(res);
			res = "";

			DateTime Y2000 = new DateTime(2000, 1, 1, 00, 00, 00);
			DateTime Y1900 = new DateTime(1899, 12, 30, 0, 0, 0, 0);

			while (mf.fs.Position < mf.fs.Length)
			{
				var rec = new MyRecord(ref mf.br);

				FlatRecord flr = _sbl.Flat.V[(int)rec.SBLID - 1];

				string date;
				switch (Settings.TIME_MODE)
				{
					case 1:
						date = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
							Y1900.AddMilliseconds(rec.Time * (1000 * 60 * 60 * 24)));
						break;
					case 2:
						DateTime res0 = Y1900.AddMilliseconds(rec.Time * (1000 * 60 * 60 * 24));
						TimeSpan spBshv = new TimeSpan(res0.Ticks - Y2000.Ticks);
						// TIME_MODE 2 prints seconds since 2000 with one decimal place (F1),
						// unlike the table, which uses default formatting.
						date = (spBshv.Ticks / 10000000d).ToString("F1");
						break;
					default:
						date = String.Format("{0:dd.MM.yy HH:mm:ss,fff}",
							Y1900.AddMilliseconds(rec.Time * (1000 * 60 * 60 * 24)));
						break;
				}

				string str;
				// Any formatting failure, such as a value out of Int32 or Int64 range, yields an
				// empty value instead of stopping the listing.
				try
				{
					switch (flr.Format)
					{
						case (int)DecodeMode.SHEX:
							if (rec.Value > 65535)
								str = String.Format("0x{0:X8}", Convert.ToInt64(rec.Value));
							else
								str = String.Format("0x{0:X4}", Convert.ToInt32(rec.Value));
							break;
						case (int)DecodeMode.BIN:
							string value = Convert.ToString(Convert.ToInt64(rec.Value), 2); //binary
							int len = value.Length;
							if (len < 4)
							{
								len = 4;
							}
							else if (len < 8)
							{
								len = 8;
							}
							else if (len < 16)
							{
								len = 16;
							}
							else if (len < 32)
							{
								len = 32;
							}
							else if (len < 64)
							{
								len = 64;
							}
							str = String.Format("0b{0}", value.PadLeft(len, '0'));
							break;
						case (int)DecodeMode.OCT:
							str = String.Format("0o{0}", Convert.ToString(Convert.ToInt64(rec.Value), 8)); //octal
							break;
						case (int)DecodeMode.DEC:
							str = String.Format("{0:D}", Convert.ToInt64(rec.Value));
							break;
						case (int)DecodeMode.FLOAT:
							str = String.Format("{0:G}", rec.Value);
							break;
						case (int)DecodeMode.ASIS:
							str = String.Format("{0}", rec.Value);
							break;
						default:
							//Default = shex
							if (rec.Value > 65535)
								str = String.Format("0x{0:X8}", Convert.ToInt64(rec.Value));
							else
								str = String.Format("0x{0:X4}", Convert.ToInt32(rec.Value));
							break;
					}
				}
				catch (Exception)
				{
					str = "";
				}

				// Alignment 1 pads the name on the right to 17 characters, 3 and the default pad
				// it on the left to 17, 2 centres it in 15, and 4 joins name and value before
				// padding the pair to 30.
				switch (Settings.REPORT_PARAM_NAME_ALIGN)
				{
					case 1: //left
						if (!Settings.DISABLE_COMMENTARY)
						{
							res += string.Format("{0} {1,-17} = {2} {3}\n", date, flr.Name, str.PadRight(30), flr.Comment);
						}
						else
						{
							res += string.Format("{0} {1,-17} = {2}\n", date, flr.Name, str);
						}
						break;
					case 2: //center
						if (!Settings.DISABLE_COMMENTARY)
						{
							res += string.Format("{0} {1} = {2} {3}\n", date,
								flr.Name.PadLeft(flr.Name.Length + ((15 - flr.Name.Length) / 2)).PadRight(15),
								str.PadRight(30), flr.Comment);
						}
						else
						{
							res += string.Format("{0} {1} = {2}\n", date,
							flr.Name.PadLeft(flr.Name.Length + ((15 - flr.Name.Length) / 2)).PadRight(15),
							str);
						}

						break;
					case 3: //right
						if (!Settings.DISABLE_COMMENTARY)
						{
							res += string.Format("{0} {1,17} = {2} {3}\n", date, flr.Name, str.PadRight(30), flr.Comment);
						}
						else
						{
							res += string.Format("{0} {1,17} = {2}\n", date, flr.Name, str);
						}
						break;
					case 4:
						if (!Settings.DISABLE_COMMENTARY)
						{
							res += string.Format("{0}   {1} {2}\n", date, (flr.Name + " = " + str).PadRight(30), flr.Comment);

						}
						else
						{
							res += string.Format("{0}   {1}\n", date, (flr.Name + " = " + str));
						}
						break;
					default: //right
						if (!Settings.DISABLE_COMMENTARY)
						{
							res += string.Format("{0} {1,17} = {2} {3}\n", date, flr.Name, str.PadRight(30), flr.Comment);
						}
						else
						{
							res += string.Format("{0} {1,17} = {2}\n", date, flr.Name, str);
						}
						break;
				}

				// Lines are gathered in a string and written once it passes 10 000 characters,
				// rather than calling the writer once per record.
				if (res.Length > 10000)
				{
					sw.Write(res);
					res = "";
				}
			}
			sw.Write(res);
			mf.Close();
			sw.Close();

			Console.WriteLine(@"Файл расшифрован за " + (DateTime.Now - t1));
		}

		/// <summary>
		/// Opens the four dump writers next to the KDR file (_SHEX, _MHEX, _MPD, _RMPD), truncating
		/// them, or appending when SAVE_PROTOCOL_TO_PARAMETER_FILE is set; Decode calls this only
		/// in modes 7–8 and pairs it with CloseHEXFiles.
		/// </summary>
		private void InitHEXFiles()
		{
			var file = new FileInfo(KDRFilename);
			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				FileStream fsOut = new FileStream(file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + "_SHEX.txt", FileMode.Create);
				_hexOut = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + "_SHEX.txt", FileMode.OpenOrCreate);
				_hexOut = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				_hexOut.BaseStream.Position = _hexOut.BaseStream.Length;
			}

			var file2 = new FileInfo(KDRFilename);
			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				FileStream fsOut = new FileStream(file2.FullName.Substring(0, file2.FullName.LastIndexOf(file2.Extension, StringComparison.Ordinal)) + "_MHEX.txt", FileMode.Create);
				_hex2Out = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(file2.FullName.Substring(0, file2.FullName.LastIndexOf(file2.Extension, StringComparison.Ordinal)) + "_MHEX.txt", FileMode.OpenOrCreate);
				_hex2Out = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				_hex2Out.BaseStream.Position = _hex2Out.BaseStream.Length;
			}

			var file3 = new FileInfo(KDRFilename);
			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				FileStream fsOut = new FileStream(file3.FullName.Substring(0, file3.FullName.LastIndexOf(file3.Extension, StringComparison.Ordinal)) + "_MPD.txt", FileMode.Create);
				_hexmpdOut = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(file3.FullName.Substring(0, file3.FullName.LastIndexOf(file3.Extension, StringComparison.Ordinal)) + "_MPD.txt", FileMode.OpenOrCreate);
				_hexmpdOut = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				_hexmpdOut.BaseStream.Position = _hexmpdOut.BaseStream.Length;
			}

			// RMPD_1_2
			var file4 = new FileInfo(KDRFilename);
			if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
			{
				FileStream fsOut = new FileStream(file4.FullName.Substring(0, file4.FullName.LastIndexOf(file4.Extension, StringComparison.Ordinal)) + "_RMPD.txt", FileMode.Create);
				_hexrmpd_1_2Out = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
			}
			else
			{
				FileStream fsOut = new FileStream(file4.FullName.Substring(0, file4.FullName.LastIndexOf(file4.Extension, StringComparison.Ordinal)) + "_RMPD.txt", FileMode.OpenOrCreate);
				_hexrmpd_1_2Out = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
				_hexrmpd_1_2Out.BaseStream.Position = _hexrmpd_1_2Out.BaseStream.Length;
			}

			// Unconditionally replaces OutTXTFileName with the _stat.txt path, so in mode 8
			// WriteStatistic appends to that file when SAVE_PROTOCOL_TO_PARAMETER_FILE is set,
			// whatever name the caller gave.
			OutTXTFileName = file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + "_stat.txt";
		}

		/// <summary>
		/// Must follow InitHEXFiles; the writers are set to null afterwards, so any write after
		/// this throws.
		/// </summary>
		private void CloseHEXFiles()
		{
			_hexOut.Flush();
			_hexOut.Close();
			_hexOut = null;
			_hex2Out.Flush();
			_hex2Out.Close();
			_hex2Out = null;
			_hexmpdOut.Flush();
			_hexmpdOut.Close();
			_hexmpdOut = null;
			_hexrmpd_1_2Out.Flush();
			_hexrmpd_1_2Out.Close();
			_hexrmpd_1_2Out = null;
		}

		/// <summary>
		/// WriteHEX receives every dump line; WriteHEX2 receives frame headers, sequence breaks and
		/// the PM and RS lines; the MPD and RMPD writers receive only their own packets.
		/// </summary>
		private void WriteHEX(string HEX)
		{
			//Write HEX data to files
			_hexOut.Write(HEX);
		}

		private void WriteHEX2(string HEX)
		{
			_hex2Out.Write(HEX);
		}
		private void WriteHEXMPD(string HEX)
		{
			_hexmpdOut.Write(HEX);
		}
		private void WriteHEXRMPD_1_2(string HEX)
		{
			_hexrmpd_1_2Out.Write(HEX);
		}

        /// <summary>
        /// Writes the text report and then a separate CSV; in both, the sections for RS types, PM,
        /// MPD and RMPD appear only when something was counted. On return OutTXTFileName names the
        /// CSV.
        /// </summary>
        public void WriteStatistic()
        {
            var file = new FileInfo(KDRFilename);
            StreamWriter sw;
            if (!Settings.SAVE_PROTOCOL_TO_PARAMETER_FILE)
            {
                OutTXTFileName = file.FullName.Substring(0, file.FullName.LastIndexOf(file.Extension, StringComparison.Ordinal)) + "_stat.txt";
                FileStream fsOut = new FileStream(OutTXTFileName, FileMode.Create);
                sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
            }
            else
            {
                // In append mode the text report goes to whatever OutTXTFileName holds; in mode 8
                // that is the _stat.txt path set by InitHEXFiles.
                FileStream fsOut = new FileStream(OutTXTFileName, FileMode.OpenOrCreate);
                sw = new StreamWriter(fsOut, Encoding.GetEncoding(1251));
                sw.BaseStream.Position = sw.BaseStream.Length;
            }

            sw.WriteLine("****************************************************************************");
            sw.WriteLine(@"                         CТАТИСТИКА");
            sw.WriteLine("****************************************************************************");
           
            // Без единого верного МЦИ времён нет: выводятся только количества
            if (TimeStat.CountAll > 0)
            {
                // GetMid fills MinBSHVStat and MaxBSHVStat as a side effect, so it must be called
                // before those fields are printed.
                TimeStat.MidBSHVStat = TimeStat.GetMid(1);
                // All BSHV values are seconds since _y2000; the absolute figures are the extreme
                // sampled buckets, and MidBSHVAll is their midpoint, not a mean.
                sw.WriteLine(@"Минимальное время МЦИ в файле(абсолютное):     " + string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MinBSHVAll)));
                sw.WriteLine(@"Максимальное время МЦИ в файле(абсолютное):    " + string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MaxBSHVAll)));
                sw.WriteLine(@"Минимальное время МЦИ в файле(статистическое): " +string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MinBSHVStat)));
                sw.WriteLine(@"Максимальное время МЦИ в файле(статистическое):" + string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MaxBSHVStat)));
                sw.WriteLine(@"Среднее время МЦИ в файле(абсолютное):         " + string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MidBSHVAll)));
                sw.WriteLine(@"Среднее время МЦИ в файле(статистическое):     " + string.Format(@"{0:dd.MM.yy HH:mm:ss}", _y2000.AddSeconds(TimeStat.MidBSHVStat)));
            }
            sw.WriteLine(@"Количество кадров ТМИ в файле:           " + KadrovVFaile);
            // The packet total is derived as seven per frame rather than counted, so it includes
            // packets with a bad DKS.
            sw.WriteLine(@"Количество пакетов МЦИ СУ в файле:       " + (KadrovVFaile * 7));
            sw.WriteLine(@"Количество пакетов МЦИ СУ с неверной ДКС:" + BadDKSMCI);
            sw.WriteLine(@"Количество разрывов непрерывности ЦТМИ СУ:" + RazrivovPosledovatelnosti);
            sw.WriteLine(@"Количество РС МЦИ СУ:                    " + NumOfRSInFile);
            sw.WriteLine(@"Количество ПМ МЦИ СУ:                    " + NumOfPMInFile);
            sw.WriteLine(@"Количество МПД:                          " + NumOfMPDInFile);
            // Volumes are kept in words and doubled here to print bytes.
            sw.WriteLine(@"Объем МПД(байт):                         " + (ObjemMPD * 2));
            sw.WriteLine(@"Количество РМПД:                          " + NumOfRMPD_1_2InFile);
            sw.WriteLine(@"Объем РМПД(байт):                         " + (ObjemRMPD_1_2 * 2));
            sw.WriteLine("****************************************************************************");

            for (int rsType = 0; rsType < 8; rsType++) //RSTypeCounters.Length = 8
            {
                if (RSTypeCounters[rsType] > 0)
                {
                    sw.WriteLine(@"                 CТАТИСТИКА ПО РС тип " + rsType);
                    sw.WriteLine("****************************************************************************");
                    sw.WriteLine(@"Количество РС МЦИ СУ типа:" + rsType + @"    " + RSTypeCounters[rsType]);
                    for (int rsNum = 0; rsNum < 64; rsNum++) //RSTypeNumCounters[?,?].Length = 64
                    {
                        if (RSTypeNumCounters[rsType, rsNum] > 0)
                        {
                            sw.WriteLine(@"Количество РС №" + rsNum + @" :    " + RSTypeNumCounters[rsType, rsNum]);
                        }
                    }
                    sw.WriteLine("****************************************************************************");
                }
            }

            if (NumOfPMInFile > 0)
            {
                sw.WriteLine(@"                 CТАТИСТИКА ПО ПМ");
                sw.WriteLine("****************************************************************************");
                for (int pmNum = 0; pmNum < PMCounters.Length; pmNum++) //PMCounters.Length = 512
                {
                    if (PMCounters[pmNum] > 0)
                    {
                        sw.WriteLine(@"Количество ПМ №" + pmNum + @" :    " + PMCounters[pmNum]);
                    }

                }

                sw.WriteLine("****************************************************************************");
            }

            if (NumOfMPDInFile > 0)
            {
                sw.WriteLine(@"                 CТАТИСТИКА ПО МПД");
                sw.WriteLine("****************************************************************************");
                for (int mpdNum = 0; mpdNum < MPDCounters.Length; mpdNum++) //MPDCounters.Length = 256
                {
                    if (MPDCounters[mpdNum] > 0)
                    {
                        sw.WriteLine(@"Количество МПД №" + mpdNum + @" :    " + MPDCounters[mpdNum] + @"(" +
                                     MPDObjemCounters[mpdNum] + @")");
                    }
                }

                sw.WriteLine("****************************************************************************");
            }

            if (NumOfRMPD_1_2InFile > 0)
            {
                sw.WriteLine(@"                 CТАТИСТИКА ПО РМПД");
                sw.WriteLine("****************************************************************************");
                for (int RmpdNum = 0; RmpdNum < RMPD_1_2Counters.Length; RmpdNum++) //RMPD_1_2Counters.Length = 64
                {
                    if (RMPD_1_2Counters[RmpdNum] > 0)
                    {
                        sw.WriteLine(@"Количество РМПД №" + RmpdNum + @" :    " + RMPD_1_2Counters[RmpdNum] + @"(" +
                                     RMPD_1_2ObjemCounters[RmpdNum] + @")");
                    }
                }

                sw.WriteLine("****************************************************************************");
            }

            sw.Flush();
            sw.Close();

            var fiStat = new FileInfo(KDRFilename);
            // The CSV path replaces OutTXTFileName, and the CSV is always created anew, even in
            // append mode.
            OutTXTFileName = fiStat.FullName.Substring(0, fiStat.FullName.LastIndexOf(fiStat.Extension, StringComparison.Ordinal)) + "_stat.csv";
            FileStream fsCsv = new FileStream(OutTXTFileName, FileMode.Create);
            sw = new StreamWriter(fsCsv, Encoding.GetEncoding(1251));

            sw.WriteLine(@"""Массив"";""Количество выдач"";""Объем(байт)"""); 
            for (int rsType = 0; rsType < 8; rsType++)
            {
                for (int rsNum = 0; rsNum < 64; rsNum++)
                {
                    if (RSTypeNumCounters[rsType, rsNum] > 0)
                    {
                        // RS volume is the count times 56 and PM volume the count times 2; MPD and
                        // RMPD use their summed word lengths times 2.
                        sw.WriteLine("\"{0} {1} {2}\";{3};{4}", "РС тип", rsType,"№"+rsNum, RSTypeNumCounters[rsType, rsNum], RSTypeNumCounters[rsType, rsNum] * 56);
                    }
                }
            }

            if (NumOfPMInFile > 0)
            {
                for (int pmNum = 0; pmNum < PMCounters.Length; pmNum++) //PMCounters.Length = 512
                {
                    if (PMCounters[pmNum] > 0)
                    {
                        sw.WriteLine("\"ПМ №{0}\";{1};{2}", pmNum, PMCounters[pmNum], PMCounters[pmNum] * 2);
                    }

                }
            }

            if (NumOfMPDInFile > 0)
            {
                for (int mpdNum = 0; mpdNum < MPDCounters.Length; mpdNum++) //MPDCounters.Length = 256
                {
                    if (MPDCounters[mpdNum] > 0)
                    {
                        sw.WriteLine("\"МПД №{0}\";{1};{2}", mpdNum, MPDCounters[mpdNum], MPDObjemCounters[mpdNum] * 2);
                    }
                }
            }

            if (NumOfRMPD_1_2InFile > 0)
            {
                  
                for (int RmpdNum = 0; RmpdNum < RMPD_1_2Counters.Length; RmpdNum++) //RMPD_1_2Counters.Length = 64
                {
                    if (RMPD_1_2Counters[RmpdNum] > 0)
                    {
                        sw.WriteLine("\"РМПД №{0}\";{1};{2}", RmpdNum, RMPD_1_2Counters[RmpdNum], RMPD_1_2ObjemCounters[RmpdNum] * 2);
                    }
                }
            }
            sw.Flush();
            sw.Close();
        }

		private void WriteInBin(int mtype, int mstype, int mnum, int mparamnum, UInt64 value, double cvalue, double time)
		{
			bw.Write(mtype);
			bw.Write(mstype);
			bw.Write(mnum);
			bw.Write(mparamnum);
			bw.Write(value);
			bw.Write(cvalue);
			bw.Write(time);
		}

		/// <summary>
		/// Appends one 24-byte record of three doubles to the decoded stream: the time as OADate,
		/// the flat number and the converted value; this stream becomes the file that the sort and
		/// output stages read.
		/// </summary>
		private void WriteToBin(double Time, double Number, double Value)
		{
			// Каждый записанный параметр, служебные (МПД, РС, ПМ, РМПД) тоже, попадает в перечень найденных здесь
			if ((Settings.PROT_MODE > 0) & (Settings.PROT_MODE < 4))
				UsedParams.MyAdd((int)Number);
			bw.Write(Time);
			bw.Write(Number);
			bw.Write(Value);
		}

		/// <summary>
		/// Accepts an MCI when DKS plus the sum of all SD words, kept to its low 16 bits, equals
		/// 0x5555; any uint wraparound does not matter because only those 16 bits are compared.
		/// </summary>
		private static Boolean TestDKS(MCI M)
		{
			uint SD = M.DKS;
			foreach (UInt16 u in M.SD)
			{
				SD += u;
			}

			bool result = (0x5555 == (SD & 0xFFFF));

			return result;
		}

		private long Powah(long a, long b)
		{
			long result = a;
			for (int i = 1; i < b; i++)
			{
				result *= a;
			}
			return result;
		}

		private ulong uPowah(ulong a, ulong b)
		{
			ulong result = a;
			for (uint i = 1; i < b; i++)
			{
				result *= a;
			}
			return result;
		}

		/// <summary>
		/// In modes 6–8 this counts the PM and, in modes 7–8, writes a summary line plus one line
		/// per entry; in other modes it only writes PM_Util records, and only when the template has
		/// utility records.
		/// </summary>
		private void StatPM(MCI M, Boolean IncreaseGlobalStat)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				if (IncreaseGlobalStat)
				{
					NumOfPMInFile++;
				}

				// Seconds are assembled from three fields. Bits 0–11 of SD[0] become bits 18–29,
				// bits 4–15 of the entry's first word become bits 0–11, and bits 0–5 of its second
				// word become bits 12–17; the first word's low nibble counts 100 ms steps. E.g.
				// SD[0]=0x0001, SD[1]=0x0015, SD[2]=0x0002 give 262144 + 1 + 8192 = 270337 s plus
				// 500 ms.
				var time1 = ((M.SD[0] & 0xFFF) << 18);
				var time3 = ((M.SD[2] & 0xFF80) >> 7);

				long bshvpm = time1 | (M.SD[1] & 0xFFF0) >> 4 | (M.SD[2] & 0x3F) << 12;
				int timepm = M.SD[1] & 0xF;

				if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
				{
					string statPm1 = (IncreaseGlobalStat ? "+" : "-") + " ПМ   " +
									  time3.ToString(CultureInfo.InvariantCulture).PadLeft(3) +
									 $@" {_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm*100):dd.MM.yy HH:mm:ss,fff}" + @" : " +
									 M + "\n";
					WriteHEX(statPm1);
					WriteHEX2(statPm1);
				}

				// A PM holds ten three-word entries at SD[1..30]. Entry i takes low time bits and
				// takt from SD[3i+1], high time bits and the 9-bit number from SD[3i+2], and its
				// value from SD[3i+3]; all entries share the top time bits from SD[0].
				for (int i = 0; i < 10; i++)
				{
					bshvpm = time1 | (M.SD[i * 3 + 1] & 0xFFF0) >> 4 | (M.SD[i * 3 + 2] & 0x3F) << 12;
					timepm = M.SD[i * 3 + 1] & 0xF;
					time3 = ((M.SD[i * 3 + 2] & 0xFF80) >> 7);
					var num = M.SD[i * 3 + 3];

					if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
					{
						string statPm2 =
							"  ПМ   " +
							time3.ToString(CultureInfo.InvariantCulture).PadLeft(3) +
							$@" {_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm*100):dd.MM.yy HH:mm:ss,fff}" + @" : " +
							$"{num:X4}" + "\n";
						WriteHEX(statPm2);
					}

					if (IncreaseGlobalStat)
					{
						// Only DKS-valid PMs raise the per-number counters; the index is 9 bits
						// wide, so it stays within PMCounters.
						PMCounters[time3]++;
					}
				}
				return;
			}


			// Outside modes 6–8, each entry's 9-bit number is recorded as the value of the PM_Util
			// flat parameter at that entry's time.
			if (_sbl.HaveUtilRec)
				if (_sbl.PM_Util != null)
					for (int i = 0; i < 10; i++)
					{
						var time1 = ((M.SD[0] & 0xFFF) << 18);

						long bshvpm = time1 | (M.SD[i * 3 + 1] & 0xFFF0) >> 4 | (M.SD[i * 3 + 2] & 0x3F) << 12;
						int timepm = M.SD[i * 3 + 1] & 0xF;
						WriteToBin(_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(), _sbl.PM_Util.Flat_Number,( M.SD[i * 3 + 2] & 0xFF80) >> 7);
					}
		}

		/// <summary>
		/// Turns each of a PM's ten entries into output records, one for every TParam the template
		/// lists under the entry's number.
		/// </summary>
		private void ParsePM(MCI M)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				return;
			}

			var time1 = ((M.SD[0] & 0xFFF) << 18);

			for (int i = 0; i < 10; i++)
			{
				var rec = new DecodedTMIRec();

				long bshvpm = time1 | (M.SD[i * 3 + 1] & 0xFFF0) >> 4 | (M.SD[i * 3 + 2] & 0x3F) << 12;
				int timepm = M.SD[i * 3 + 1] & 0xF;
				rec.Time = _y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100);
				rec.PNum = (M.SD[i * 3 + 2] & 0xFF80) >> 7;
				rec.Value = M.SD[i * 3 + 3];

				bool isFound = false;
				// The search goes through groups with Type_ 1, their subtypes with SubType_ 0,
				// then parameters whose Num_ equals the entry number. isFound is also set at the
				// last parameter of a scanned subtype, so only the first subtype-0 list that has
				// entries is searched, and the first matching Num_ ends the search.
				for (var g = 0; g < _sbl.Tree.V.Count; g++)
				{
					if (_sbl.Tree.V[g].Type_ == 1)
					{
						rec.MType = g;
						for (var s = 0; s < _sbl.Tree.V[g].V.Count; s++)
						{
							if (_sbl.Tree.V[g].V[s].SubType_ == 0)
							{
								rec.MSType = s;
								for (var p = 0; p < _sbl.Tree.V[g].V[s].V.Count; p++)
								{
									if (_sbl.Tree.V[g].V[s].V[p].Num_ == rec.PNum)
									{
										for (var v = 0;
											v < _sbl.Tree.V[g].V[s].V[p].V.Count;
											v++)
										{
                                            // Reloaded for each TParam because the byte and
                                            // byte-swap cases below overwrite rec.Value.
                                            rec.Value = M.SD[i * 3 + 3];

											TParam par = _sbl.Tree.V[g].V[s].V[p].V[v];

											rec.MNum = p;
											rec.FlatNumber = par.Flat_Number;

											// par_type chooses how the 16-bit value is read; mask
											// and shift then pick bits: value 0x1234 with mask
											// 0x0F00 and shift 8 gives 2.
											switch (par.par_type)
											{
												case 4:
													rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
													break;
												case 5:
                                                {
                                                    long _knak = 1;
                                                    double _a;
													// Two's-complement 16-bit: when bit 15 is set, the
													// magnitude (~v & 0x7FFF) + 1 is masked, shifted and
													// negated; 0xFFFE gives 1 + 1 = 2, so −2 with a full
													// mask and shift 0.
													if ((rec.Value & 0x00008000) != 0)
                                                    {
														_knak = -1;
														_a = ((~rec.Value) & 0x00007FFF) + 1;
													}
                                                    else
                                                    {
														_a = rec.Value;
                                                    }
														rec.CValue = _knak * ((((long) Math.Round(_a)) & (long)par.par_mask) >> (int)par.par_shift);
													break;
                                                }
                                                case 6:
													// An even mas_shift takes the low byte and an odd
													// one the high byte.
													if (par.mas_shift % 2 == 0)
                                                    {
														rec.Value = rec.Value & 0x00ff;
                                                    }
                                                    else
                                                    {
														rec.Value = (rec.Value & 0xff00) >> 8;
                                                    }
													rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
													break;
												case 7:
													if (par.mas_shift % 2 == 0)
                                                    {
														rec.Value = rec.Value & 0x00ff;
                                                    }
                                                    else
                                                    {
														rec.Value = (rec.Value & 0xff00) >> 8;
                                                    }
													int _knak_ = 1;
                                                    double _a_; 
													// Signed byte in two's complement: 0xFE gives (~0xFE
													// & 0x7F) + 1 = 2, so −2.
													if ((rec.Value & 0x0080) != 0)
                                                    {
														_knak_ = -1;
														_a_ = ((~rec.Value) & 0x0007F) + 1;
													}
                                                    else
                                                    {
														_a_ = rec.Value;
                                                    }
														rec.CValue = _knak_ * ((((long) Math.Round(_a_)) & (long)par.par_mask) >> (int)par.par_shift);
													break;
												case 10:
													// Swaps the two bytes of the word before masking:
													// 0x1234 becomes 0x3412.
													rec.Value = ((rec.Value & 0x00ff) << 8) + ((rec.Value & 0xff00) >> 8);
													rec.CValue = (rec.Value & par.par_mask) >> (int)par.par_shift;
													break;
												case 11:
													rec.Value = ((rec.Value & 0x00ff) << 8) + ((rec.Value & 0xff00) >> 8);
													long _knak2 = 1;
                                                    double _a2;
													if ((rec.Value & 0x00008000) != 0)
                                                    {
														_knak2 = -1;
														_a2 = ((~rec.Value) & 0x00007FFF) + 1;
													}
                                                    else
                                                    {
														_a2 = rec.Value;
                                                    }
														rec.CValue = _knak2 * ((((long) Math.Round(_a2)) & (long)par.par_mask) >> (int)par.par_shift);
													break;
												case 14:
													if (par.mas_shift % 2 == 0)
                                                    {
														rec.Value = rec.Value & 0x00ff;
                                                    }
                                                    else
                                                    {
														rec.Value = (rec.Value & 0xff00) >> 8;
                                                    }
													int _knak3 = 1;
                                                    double _a3;
													// Unlike case 7, this reads the byte as sign and
													// magnitude: 0x85 gives −5, with no complement step.
													if ((rec.Value & 0x0080) != 0)
                                                    {
														_knak3 = -1;
														_a3 = ((rec.Value) & 0x0007F);
													}
                                                    else
                                                    {
														_a3 = rec.Value;
                                                    }
														rec.CValue = _knak3 * ((((long) Math.Round(_a3)) & (long)par.par_mask) >> (int)par.par_shift);
													break;
												default:
													rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
													break;
											}
											// Output format 4 applies linear scaling after the
											// sign handling: 250 with par_scale 10 and
											// par_add_value −5 gives 20.
											switch (par.par_outfmt)
											{
												case 4:
													rec.CValue = ((rec.CValue / par.par_scale) + par.par_add_value);
													break;
											}

											// Every TParam under the matched number yields one
											// record at the same entry time.
											WriteToBin(rec.Time.ToOADate(), rec.FlatNumber, rec.CValue);
										}
										isFound = true;
									}
									if (p == _sbl.Tree.V[g].V[s].V.Count - 1)
									{
										isFound = true;
									}
									if (isFound)
										break;
								}
							}
							if (isFound)
								break;
						}
					}
					if (isFound)
						break;
				}
			}
		}

		/// <summary>
		/// RS counterpart of StatPM. In modes 6–8 it counts by type and number, for valid packets
		/// only, and may dump one line; in other modes it records the 6-bit RS number as the value
		/// of the RSn_Util parameter picked by the 3-bit type, if the template has one.
		/// </summary>
		private void StatRS(MCI M, Boolean IncreaseGlobalStat)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				if (IncreaseGlobalStat)
				{
					NumOfRSInFile++;
					// The type is SD[2] bits 7–9 (0–7) and the number is bits 10–15 (0–63),
					// matching the [8, 64] counter array.
					RSTypeCounters[(M.SD[2] & 0x380) >> 7]++;
					RSTypeNumCounters[(M.SD[2] & 0x380) >> 7, (M.SD[2] & 0xFC00) >> 10]++;
				}

				if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
				{
					string statPm1 = (IncreaseGlobalStat ? "+" : "-") + " РС " +
									 ((M.SD[2] & 0x380) >> 7) + " " +
									 ((M.SD[2] & 0xFC00) >> 10).ToString(CultureInfo.InvariantCulture).PadLeft(3) +
									 $@" {_y2000.AddSeconds((M.SD[0] & 0xFFF) << 18 | (M.SD[1] & 0xFFF0) >> 4 | (M.SD[2] & 0x3F) << 12).AddMilliseconds((M.SD[1] & 0xF) * 100):dd.MM.yy HH:mm:ss,fff}" + @" : " +
									 M + "\n";
					WriteHEX(statPm1);
					WriteHEX2(statPm1);
				}
				return;
			}

			if (_sbl.HaveUtilRec == false) return;

			{
				int bshvpm = (M.SD[0] & 0xFFF) << 18 | (M.SD[1] & 0xFFF0) >> 4 | (M.SD[2] & 0x3F) << 12;
				int timepm = M.SD[1] & 0xF;
				int numpmpar = (M.SD[2] & 0x380) >> 7;
				int numpmnum = (M.SD[2] & 0xFC00) >> 10;
				switch (numpmpar)
				{
					case 0:
						if (_sbl.RS0_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS0_Util.Flat_Number, numpmnum);
						break;
					case 1:
						if (_sbl.RS1_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS1_Util.Flat_Number, numpmnum);
						break;
					case 2:
						if (_sbl.RS2_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS2_Util.Flat_Number, numpmnum);
						break;
					case 3:
						if (_sbl.RS3_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS3_Util.Flat_Number, numpmnum);
						break;
					case 4:
						if (_sbl.RS4_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS4_Util.Flat_Number, numpmnum);
						break;
					case 5:
						if (_sbl.RS5_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS5_Util.Flat_Number, numpmnum);
						break;
					case 6:
						if (_sbl.RS6_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS6_Util.Flat_Number, numpmnum);
						break;
					case 7:
						if (_sbl.RS7_Util != null)
							WriteToBin(
							_y2000.AddSeconds(bshvpm).AddMilliseconds(timepm * 100).ToOADate(),
							_sbl.RS7_Util.Flat_Number, numpmnum);
						break;
				}
			}
		}

		/// <summary>
		/// Decodes RS content for template parameters in groups with Type_ 2, whose SubType_ equals
		/// the RS type and whose Num_ equals the RS number; unsafe is needed to reinterpret integer
		/// bits as float and double.
		/// </summary>
		private unsafe void ParseRS(MCI M)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				return;
			}

			bool isFound = false;
			// Same time layout as the first PM entry; one timestamp covers every parameter in this
			// RS.
			int bshvpm = ((M.SD[0] & 0xFFF) << 18) | ((M.SD[1] & 0xFFF0) >> 4) | ((M.SD[2] & 0x3F) << 12);
			int timepm = M.SD[1] & 0xF;
			int numpmpar = (M.SD[2] & 0x380) >> 7;
			int numpmnum = (M.SD[2] & 0xFC00) >> 10;

			DateTime xtime = _y2000.AddSeconds(bshvpm).AddMilliseconds(timepm*100);

			for (var g = 0; g < _sbl.Tree.V.Count; g++)
			{
				if (_sbl.Tree.V[g].Type_ == 2)
				{
					for (var s = 0; s < _sbl.Tree.V[g].V.Count; s++)
					{
						if (_sbl.Tree.V[g].V[s].SubType_ == numpmpar)
						{
							for (var p = 0; p < _sbl.Tree.V[g].V[s].V.Count; p++)
							{
								if (_sbl.Tree.V[g].V[s].V[p].Num_ == numpmnum)
								{
									// mas_shift is a byte offset into the content after the three
									// header words: mas_shift / 2 + 3 is the SD index, so
									// mas_shift 5 reads SD[5] and, for byte types, its high byte.
									for (var v = 0; v < _sbl.Tree.V[g].V[s].V[p].V.Count; v++)
									{
										TParam par = _sbl.Tree.V[g].V[s].V[p].V[v];

										DecodedTMIRec rec = new DecodedTMIRec()
										{
											MType = g,
											MSType = s,
											MNum = p,
											PNum = v,
											FlatNumber = par.Flat_Number,
											Time = xtime,
										};
										switch (par.par_type)
										{
											case 0: //uint64
												// Four words with SD[+3] as the most significant;
												// the 64-bit pattern is reinterpreted as a double,
												// not converted.
												rec.Value = M.SD[par.mas_shift / 2 + 6] + M.SD[par.mas_shift / 2 + 5] * 65536ul + M.SD[par.mas_shift / 2 + 4] * 4294967296ul + M.SD[par.mas_shift / 2 + 3] * 281474976710656ul;
												fixed (ulong* gg = &rec.Value)
												{
													rec.CValue = *((double*)gg);
												}
												break;
											case 1://float
												// Float with the first word as the high half: words
												// 0x3F80 and 0x0000 give the bits 0x3F800000, which
												// read as 1.0.
												UInt32 temp0 = M.SD[par.mas_shift / 2 + 4] + M.SD[par.mas_shift / 2 + 3] * 65536u;
												rec.Value = temp0;
												rec.CValue = *((float*) &temp0);
												break;
											case 2://shex
												// Here the first word is the low half, the opposite
												// order to cases 1 and 8.
												rec.Value = M.SD[par.mas_shift / 2 + 3] + M.SD[par.mas_shift / 2 + 4] * 65536ul;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 3://int
												rec.Value = M.SD[par.mas_shift / 2 + 3] + M.SD[par.mas_shift / 2 + 4] * 65536ul;
												long knak = 1;
												double a;
												// Signed 32-bit in two's complement, assembled as in
												// case 2: 0xFFFFFFFF gives (~v & 0x7FFFFFFF) + 1 =
												// 1, so −1.
												if ((rec.Value & 0x80000000) != 0)
												{
													knak = -1;
													a = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													a = rec.Value;
												}
												rec.CValue = knak * ((((long) (Math.Round(a))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 4://word
												rec.Value = M.SD[par.mas_shift / 2 + 3];
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 5://int
												rec.Value = M.SD[par.mas_shift / 2 + 3];
												long knak1_5 = 1;
												double a2;
												if ((rec.Value & 0x00008000) != 0)
												{
													knak1_5 = -1;
													a2 = ((~rec.Value) & 0x00007FFF) + 1;
												}
												else
												{
													a2 = rec.Value;
												}
												rec.CValue = knak1_5 * ((((long) (Math.Round(a2))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 6://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = M.SD[par.mas_shift / 2 + 3] & 0x00fful;
												}
												else
												{
													rec.Value = (ulong)(M.SD[par.mas_shift / 2 + 3] & 0xff00) >> 8;
												}
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 7://int
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = (ulong)(M.SD[par.mas_shift / 2 + 3] & 0x00ff);
												}
												else
												{
													rec.Value = (ulong)((M.SD[par.mas_shift / 2 + 3] & 0xff00) >> 8);
												}
												long knak2 = 1;
												double a3;
												if ((rec.Value & 0x0080) != 0)
												{
													knak2 = -1;
													a3 = ((~rec.Value) & 0x0007F) + 1;
												}
												else
												{
													a3 = rec.Value;
												}
												rec.CValue = knak2 * ((((long) (Math.Round(a3))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 8://uint32
												// Unsigned 32-bit with the first word high; case 9
												// is its signed form.
												rec.Value = ((UInt64)M.SD[par.mas_shift / 2 + 4]) +
															((UInt64)M.SD[par.mas_shift / 2 + 3]) * 65536;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 9:
												rec.Value = ((UInt64)M.SD[par.mas_shift / 2 + 4]) + ((UInt64)M.SD[par.mas_shift / 2 + 3]) * 65536;
												long knakInt = 1;
												double aInt;
												if ((rec.Value & 0x80000000) != 0)
												{
													knakInt = -1;
													aInt = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													aInt = rec.Value;
												}
												rec.CValue = knakInt * ((((Int64)Math.Round(aInt)) & (Int64)par.par_mask) >> (Int32)par.par_shift);
												break;
											case 10:
												rec.Value = (UInt64)M.SD[par.mas_shift / 2 + 3];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 11:
												rec.Value = (UInt64)M.SD[par.mas_shift / 2 + 3];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												long knak2_6 = 1;
												double a2_6;
												if ((rec.Value & 0x8000) != 0)
												{
													knak2_6 = -1;
													a2_6 = ((~rec.Value) & 0x7FFF) + 1;
												}
												else
												{
													a2_6 = rec.Value;
												}
												rec.CValue = knak2_6 * ((((Int64)Math.Round(a2_6)) & (Int64)par.par_mask) >> (Int32)par.par_shift);
												break;
											case 12://double
												// Double with the first word least significant, the
												// reverse of case 0.
												rec.Value = ((UInt64)M.SD[par.mas_shift / 2 + 3]) + ((UInt64)M.SD[par.mas_shift / 2 + 4]) * 65536ul + ((UInt64)M.SD[par.mas_shift / 2 + 5]) * 4294967296 + ((UInt64)M.SD[par.mas_shift / 2 + 6]) * 281474976710656;
												fixed (ulong *j = &rec.Value)
												{
													rec.CValue = *((double*) j);
												}
												break;
											case 13://float
												// Float with the first word low, the reverse of case
												// 1.
												uint x = M.SD[par.mas_shift / 2 + 3] + M.SD[par.mas_shift / 2 + 4] * 65536u;
												rec.Value = x;
												rec.CValue = *((float*)&x);
												break;
											case 14://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = M.SD[par.mas_shift / 2 + 3] & 0x00fful;
												}
												else
												{
													rec.Value = (UInt64)((M.SD[par.mas_shift / 2 + 3] & 0xff00) >> 8);
												}
												long knakInt1_6 = 1;
												double aInt1_6;
												if ((rec.Value & 0x0080) != 0)
												{
													knakInt1_6 = -1;
													aInt1_6 = (rec.Value & 0x007F);
												}
												else
												{
													aInt1_6 = rec.Value;
												}
												rec.CValue = knakInt1_6 * ((((Int64)Math.Round(aInt1_6)) & (Int64)par.par_mask) >> (Int32)par.par_shift);
												break;
											// Unknown types read one unsigned word, like case 4.
											default: //word
												rec.Value = (UInt64)M.SD[par.mas_shift / 2 + 3];
												rec.CValue = ((rec.Value & par.par_mask) >> (Int32)par.par_shift);
												break;
										}
										switch (par.par_outfmt)
										{
											case 4:
												rec.CValue = ((rec.CValue / par.par_scale) + par.par_add_value);
												break;
										}

										WriteToBin(rec.Time.ToOADate(), rec.FlatNumber, rec.CValue);
									}

									isFound = true;
								}

								if (p == _sbl.Tree.V[g].V[s].V.Count - 1)
								{
									isFound = true;
								}
								if (isFound) break;
							}
						}

						if (isFound)
							break;
					}
				}
				if (isFound)
					break;
			}
		}

		// Сдвиг массива
		private static void ShiftArray(ref UInt16[] buf, ref UInt16 Len, int NewLen)
		{
			// Drops the first NewLen words by moving indices NewLen through 254 down and reducing
			// Len; e.g. Len 40 and NewLen 25 leave 15. When fewer than NewLen words are held, or
			// NewLen is 255 or more, Len becomes 0 and the buffer counts as empty.
			if (Len >= NewLen && NewLen < 255)
			{
				for (int i = NewLen; i < 255; i++)
				{
					buf[i - NewLen] = buf[i];
				}
				Len = (ushort)(Len - NewLen);
			}
			else
				Len = 0;
		}

		/// <summary>
		/// Handles one complete MPD packet: in modes 6–8 it counts the packet (and dumps it in
		/// 7–8); otherwise it writes the MPD_Util marker and decodes template parameters of Type_ 3
		/// groups whose Num_ equals the packet number.
		/// </summary>
		private unsafe void UnpackMPD(TMas M, UInt16 Number, int BSHV, int Takt, ulong LenMas)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				// NumOfMPDInFile counts packets, while ObjemMPD and MPDObjemCounters add the
				// payload length in words.
				NumOfMPDInFile++;
				MPDCounters[Number]++;
				ObjemMPD += (Int64)LenMas;
				MPDObjemCounters[Number] += (Int64)LenMas;

				if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
				{
					string mpd1 = @"  МПД  " + Number.ToString(CultureInfo.InvariantCulture).PadLeft(3) +
								 $@" {_y2000.AddSeconds(BSHV).AddMilliseconds(Takt * 100):dd.MM.yy HH:mm:ss,fff}" + @" : " +
								 M.ToString_(LenMas) + "\n";
					WriteHEX(mpd1);
					WriteHEXMPD(mpd1);
				}
				return;
			}

			if (_sbl.HaveUtilRec)
				if (_sbl.MPD_Util != null)
					WriteToBin(_y2000.AddSeconds(BSHV).AddMilliseconds(Takt * 100).ToOADate(), _sbl.MPD_Util.Flat_Number, Number);

			bool isFound = false;
			for (var g = 0; g < _sbl.Tree.V.Count; g++)
			{
				if (_sbl.Tree.V[g].Type_ == 3)
				{
					for (var s = 0; s < _sbl.Tree.V[g].V.Count; s++)
					{
						if (_sbl.Tree.V[g].V[s].SubType_ == 0)
						{
							for (var p = 0; p < _sbl.Tree.V[g].V[s].V.Count; p++)
							{
								if (_sbl.Tree.V[g].V[s].V[p].Num_ == Number)
								{
									for (var v = 0; v < _sbl.Tree.V[g].V[s].V[p].V.Count; v++)
									{
										TParam par = _sbl.Tree.V[g].V[s].V[p].V[v];


										DecodedTMIRec rec = new DecodedTMIRec()
										{
											MType = g,
											MSType = s,
											MNum = p,
											PNum = v,
											FlatNumber = par.Flat_Number,
											Time = _y2000.AddSeconds(BSHV).AddMilliseconds(Takt*100)
										};

										switch (par.par_type)
										{
											case 0: //uint64
												// The payload starts at Data[4], so each index
												// carries an extra +1 compared with ParseRS:
												// mas_shift 0 reads Data[4], the first payload word.
												rec.Value = M.Data[par.mas_shift / 2 + 6 + 1] + M.Data[par.mas_shift / 2 + 5 + 1] * 65536ul + M.Data[par.mas_shift / 2 + 4 + 1] * 4294967296ul + M.Data[par.mas_shift / 2 + 3 + 1] * 281474976710656ul;
												fixed (ulong* gg = &rec.Value)
												{
													rec.CValue = *((double*)gg);
												}
												break;
											case 1://float
												uint temp0 = M.Data[par.mas_shift / 2 + 4 + 1] + M.Data[par.mas_shift / 2 + 3 + 1] * 65536u;
												rec.Value = temp0;
												rec.CValue = *((float*)&temp0);
												break;
											case 2://shex
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1] + M.Data[par.mas_shift / 2 + 4 + 1] * 65536ul;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 3://int
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1] + M.Data[par.mas_shift / 2 + 4 + 1] * 65536ul;
												long knak = 1;
												double a;
												if ((rec.Value & 0x80000000) != 0)
												{
													knak = -1;
													a = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													a = rec.Value;
												}
												rec.CValue = knak * ((((long)(Math.Round(a))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 4://word
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1];
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 5://int
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1];
												long knak1 = 1;
												double a1;
												if ((rec.Value & 0x00008000) != 0)
												{
													knak1 = -1;
													a1 = ((~rec.Value) & 0x00007FFF) + 1;
												}
												else
												{
													a1 = rec.Value;
												}
												rec.CValue = knak1 * ((((long)(Math.Round(a1))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 6://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = M.Data[par.mas_shift / 2 + 3 + 1] & 0x00fful;
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1] & 0xff00) >> 8);
												}
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 7://int
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = (ulong)(M.Data[par.mas_shift / 2 + 3 + 1] & 0x00ff);
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1] & 0xff00) >> 8);
												}
												long knak2 = 1;
												double a2;
												if ((rec.Value & 0x0080) != 0)
												{
													knak2 = -1;
													a2 = ((~rec.Value) & 0x0007F) + 1;
												}
												else
												{
													a2 = rec.Value;
												}
												rec.CValue = knak2 * ((((long)(Math.Round(a2))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 8://uint32
												rec.Value = M.Data[par.mas_shift / 2 + 4 + 1] + M.Data[par.mas_shift / 2 + 3 + 1] * 65536ul;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 9:
												rec.Value = M.Data[par.mas_shift / 2 + 4 + 1] + M.Data[par.mas_shift / 2 + 3 + 1] * 65536ul;
												long knakInt = 1;
												double aInt;
												if ((rec.Value & 0x80000000) != 0)
												{
													knakInt = -1;
													aInt = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													aInt = rec.Value;
												}
												rec.CValue = knakInt * ((((long)Math.Round(aInt)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 10:
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 11:
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												long knak2_6 = 1;
												double a2_6;
												if ((rec.Value & 0x8000) != 0)
												{
													knak2_6 = -1;
													a2_6 = ((~rec.Value) & 0x7FFF) + 1;
												}
												else
												{
													a2_6 = rec.Value;
												}
												rec.CValue = knak2_6 * ((((long)Math.Round(a2_6)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 12://double
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1] + M.Data[par.mas_shift / 2 + 4 + 1] * 65536ul + M.Data[par.mas_shift / 2 + 5 + 1] * 4294967296ul + M.Data[par.mas_shift / 2 + 6 + 1] * 281474976710656ul;
												fixed (ulong* j = &rec.Value)
												{
													rec.CValue = *((double*)j);
												}
												break;
											case 13://float
												uint x = M.Data[par.mas_shift / 2 + 3 + 1] + M.Data[par.mas_shift / 2 + 4 + 1] * 65536u;
												rec.Value = x;
												rec.CValue = *((float*)&x);
												break;
											case 14://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = (M.Data[par.mas_shift / 2 + 3 + 1] & 0x00fful);
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1] & 0xff00) >> 8);
												}
												long knakInt1_6 = 1;
												double aInt1_6;
												if ((rec.Value & 0x0080) != 0)
												{
													knakInt1_6 = -1;
													aInt1_6 = (rec.Value & 0x007F);
												}
												else
												{
													aInt1_6 = rec.Value;
												}
												rec.CValue = knakInt1_6 * ((((long)Math.Round(aInt1_6)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											default: //word
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1];
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
										}

										switch (par.par_outfmt)
										{
											case 4:
												rec.CValue = ((rec.CValue / par.par_scale) + par.par_add_value);
												break;
										}

										WriteToBin(rec.Time.ToOADate(), rec.FlatNumber, rec.CValue);
									}
									isFound = true;
								}
								if (p == _sbl.Tree.V[g].V[s].V.Count - 1)
								{
									isFound = true;
								}
								if (isFound)
									break;
							}
						}
						if (isFound)
							break;
					}
				}
				if (isFound)
					break;
			}
		}

		/// <summary>
		/// Unpacks the complete packet at the front of buf_mpd, shifts it out, and recurses while
		/// the next packet is also complete; callers must have checked that the front packet is
		/// whole.
		/// </summary>
		private void ParseMPD()
		{
			TMas M = new TMas();
			// Copies the payload after the three header words into Data[4] onward, the layout that
			// UnpackMPD and ToString_ expect.
			for (int i = 0; i < mpd_buf_mas_len; i++)
			{
				M.Data[i + 4] = buf_mpd.Data[i + 3];
			}

			// Seconds are word 0 plus the low 14 bits of word 1 shifted left 16; takt is word 1's
			// top two bits plus word 2's low two bits shifted left 2; the number is word 2's high
			// byte. Word 2 = 0x0514 gives number 5 and length 5, so the packet spans 8 words.
			int BSHV = (buf_mpd.Data[0] + ((buf_mpd.Data[1] & 0x3FFF) << 16));
			int Takt = ((buf_mpd.Data[1] & 0xC000) >> 14) + ((buf_mpd.Data[2] & 0x3) << 2);

			UInt16 Number = (UInt16)((buf_mpd.Data[2] & 0xFF00) >> 8);
			UnpackMPD(M, Number, BSHV, Takt, mpd_buf_mas_len);

			// Removes the header and payload; if fewer words were held, ShiftArray empties the
			// buffer.
			ShiftArray(ref buf_mpd.Data, ref mpd_buf_cursor, mpd_buf_mas_len + 3);

			if (mpd_buf_cursor >= 3)
			{
				mpd_buf_mas_len = (ushort)((buf_mpd.Data[2] & 0xFC) >> 2);
				if (mpd_buf_cursor >= (mpd_buf_mas_len + 3))
				{
					mpd_buf_ostatok = 0;
				}
				else
				{
					mpd_buf_ostatok = (ushort)(mpd_buf_mas_len + 3 - mpd_buf_cursor);
				}
				//если весь пакет прочитан
				if (mpd_buf_ostatok == 0)
				{
					ParseMPD();
				}
			}
		}

        /// <summary>
        /// Returns true only if data is an exact run of whole packets, each header length + 3 words
        /// long, with no zero-length header. For example, 12 words that start with length 5 (8
        /// words), followed by a header of length 1 (4 words), pass; any leftover or overrun fails.
        /// </summary>
        private bool CheckMPDBuf(UInt16[] data)
        {
            if (data.Length < 3)
            {
                return false;
            }

            UInt16 mpd_buf_mas_len = (UInt16)((data[2] & 0xFC) >> 2);
            if (mpd_buf_mas_len == 0 || mpd_buf_mas_len + 3 > data.Length)
            {
                return false;
            }

            if (mpd_buf_mas_len + 3 == data.Length)
            {
                return true;
            }
        
            UInt16 mpd_buf_ostatok = (UInt16)(mpd_buf_mas_len + 3);
            if (mpd_buf_ostatok >= data.Length)
            {
                return false;
            }

            int length = data.Length - mpd_buf_ostatok;
            var data2 = new UInt16[length];
            Array.Copy(data, mpd_buf_ostatok, data2, 0, length);

            // Each step copies the tail into a new array, and the recursion depth grows with the
            // number of packets.
            bool ret = CheckMPDBuf(data2);
            return ret;
        }

        /// <summary>
        /// Appends the 28 content words SD[3..30] of an MPD-carrying RS to buf_mpd, then uses the
        /// continuation count in SD[2] bits 10–15 to decide when the buffer holds whole packets to
        /// unpack.
        /// </summary>
        private void ParseMPD(MCI M)
        {
            //Длина остатка читаемого МПД
            UInt16 tmp1 = (UInt16)((M.SD[2] & 0xFC00) >> 10);

            //Если это первый кадр МПД, то
            if (mpd_buf_cursor == 0)
            {
                mpd_buf_ostatok = 0;
            }

            //Если поле данных не помещается в буфер, сбрасываем накопленное
            if (mpd_buf_cursor > buf_mpd.Data.Length - 28)
            {
                mpd_buf_cursor = 0;
                mpd_buf_ostatok = 0;
            }

            //Приклеиваем поле данных
            for (int i = 0; i < 28; i++)
            {
                buf_mpd.Data[mpd_buf_cursor] = M.SD[i + 3];
                mpd_buf_cursor++;
            }

            // The loop returns control to wait for the next MCI whenever the front packet is still
            // incomplete.
            while (mpd_buf_cursor >= 3)
            {
                mpd_buf_mas_len = (ushort)((buf_mpd.Data[2] & 0xFC) >> 2);
                if (mpd_buf_cursor >= (mpd_buf_mas_len + 3))
                    mpd_buf_ostatok = 0;
                else
                    mpd_buf_ostatok = (ushort)(mpd_buf_mas_len - mpd_buf_cursor + 3);

                if (mpd_buf_ostatok != 0)
                    break;

				if (tmp1 >= 30)
				{ //30 или 31 - остаток пакета из предыдущего кадра. 30 - остаток <= 28 байтам, 31 - остаток >28 байтам
					// Проверим, что в буфере лежат целые пакеты
					var data = new UInt16[mpd_buf_cursor];

					Array.Copy(buf_mpd.Data, 0, data, 0, mpd_buf_cursor);
					// If the buffer is not a clean run of packets at this point, it is discarded
					// entirely, including any partial data.
					if (CheckMPDBuf(data))
					{
						ParseMPD();
						return;
					}

					mpd_buf_cursor = 0;
					return;
				}
                else
                {
                    if (tmp1 == 0)
                    {
                        //Если это остаток - то это точно последнее слово МПД.
                        ParseMPD();
						return;
					}
					else
					{ 
						// Otherwise tmp1 is the number of words at the start of this MCI's content
						// that finish the previous packet, so the buffer prefix up to them is
						// cursor − (28 − tmp1) words. For example, 10 words held before this MCI
						// and tmp1 = 4 give 38 − 24 = 14. A negative or oversized prefix resets
						// the buffer.
						if (mpd_buf_cursor + tmp1 < 28 || mpd_buf_cursor - (28 - tmp1) > mpd_buf_cursor)
						{
							mpd_buf_cursor = 0;
							return;
						}
						var length = (ushort)(mpd_buf_cursor - (28 - tmp1));
						var data = new UInt16[length];

						Array.Copy(buf_mpd.Data, 0, data, 0, length);
				
						if (CheckMPDBuf(data))
						{
							ParseMPD();
							return;
						}
						else
						{
							// When that prefix is not whole packets, it is dropped, so the buffer
							// now starts at the header found tmp1 words into this content; setting
							// tmp1 to 0 lets the next pass unpack it once it is complete.
							ShiftArray(ref buf_mpd.Data, ref mpd_buf_cursor, length);
							tmp1 = 0;
						}
					}
                }
            }
        }

		private void ParseMPD_Old(MCI M)
		{
			int tmp = (M.SD[2] & 0xFC00) >> 10;
			TMas Mas = new TMas();
			if (tmp < 30)
			{
				for (int i = 0; i < 28; i++)
				{
					if (Len_rs >= buf_mpd.Data.Length)
					{
						Ost = 0;
						Len_rs = 0;
						return;
					}
					else
					{
						buf_mpd.Data[Len_rs] = M.SD[i + 3];
						Len_rs++;
					}

				}
				if (tmp + Ost != ((buf_mpd.Data[2] & 0xFC) >> 2) + 3) ShiftArray(ref buf_mpd.Data, ref Len_rs, tmp + Ost);

				while (((buf_mpd.Data[2] & 0xFC) >> 2) + 3 <= Len_rs)
				{
					for (int i = 0; i < ((buf_mpd.Data[2] & 0xFC) >> 2); i++)
					{
						Mas.Data[i + 4] = buf_mpd.Data[i + 3];
					}

					int BSHV = (buf_mpd.Data[0] + ((buf_mpd.Data[1] & 0x3FFF) << 16));
					int Takt = ((buf_mpd.Data[1] & 0xC000) >> 14) + ((buf_mpd.Data[2] & 0x3) << 2);

					UInt16 Number = (UInt16)((buf_mpd.Data[2] & 0xFF00) >> 8);
					UInt16 Lenmpd = (UInt16)((buf_mpd.Data[2] & 0xFC) >> 2);

					UnpackMPD(Mas, Number, BSHV, Takt, Lenmpd);

					ShiftArray(ref buf_mpd.Data, ref Len_rs, ((buf_mpd.Data[2] & 0xFC) >> 2) + 3);
				}

				if ((Len_rs == 0) | (((buf_mpd.Data[2] & 0xFC) >> 2) + 3 > Len_rs))
				{
					Ost = Len_rs;
					return;
				}

				return;
			}
			else
			{
				switch (tmp)
				{
					case 30:
						if (Len_rs > buf_mpd.Data.Length - 28)
						{
							Ost = 0;
							Len_rs = 0;
							return;
						}
						for (int i = 0; i < 28; i++)
						{
							buf_mpd.Data[Len_rs] = M.SD[i + 3];
							Len_rs++;
						}
						if ((buf_mpd.Data[2] & 0xFC) >> 2 < 28)
						{
							Ost = 0;
							Len_rs = 0;
							return;
						}
						else
						{
							Ost += 28;
							return;
						}
					case 31:
						if (Len_rs > buf_mpd.Data.Length - 28)
						{
							Ost = 0;
							Len_rs = 0;
							return;
						}
						for (int i = 0; i < 28; i++)
						{
							buf_mpd.Data[Len_rs] = M.SD[i + 3];
							Len_rs++;
						}
						if ((buf_mpd.Data[2] & 0xFC) >> 2 < (28 * 2))
						{
							Ost = 0;
							Len_rs = 0;
							return;
						}
						else
						{
							Ost += 28;
							return;
						}

				}
				Ost = 0;
				Len_rs = 0;
			}
		}

		/// <summary>
		/// Zeros one RMPD stream's buffer, its length and its header flag; Decode clears all three
		/// slots although only numbers 1 and 2 are fed.
		/// </summary>
		private void ClearRMPD_1_2_DataBuf(int rmpdType)
		{
			for (int i = 0; i < rmpd_1_2_DataBuf.GetLength(1); i++)
				rmpd_1_2_DataBuf[rmpdType, i] = 0;
			rmpd_1_2_BufLens[rmpdType] = 0;
			rmpd_1_2_StartHead[rmpdType] = false;
		}

		/// <summary>
		/// Drops the first shift words of one stream's buffer; unlike ShiftArray, it throws when
		/// the buffer is shorter than shift or shift is 512 or more.
		/// </summary>
		private void MoveRMPD_1_2_Buf(int rmpdType, int shift)
		{
			if (rmpd_1_2_BufLens[rmpdType] >= shift && shift < 512)
			{
				for (int i = shift; i < 512; i++)
					rmpd_1_2_DataBuf[rmpdType, i - shift] = rmpd_1_2_DataBuf[rmpdType, i];
				rmpd_1_2_BufLens[rmpdType] = (UInt16)(rmpd_1_2_BufLens[rmpdType] - shift);

			}
			else
				throw new Exception("Не могу подвинуть массив: массив имеет длину" + rmpd_1_2_BufLens[rmpdType] + " но сдвинуть хотим на " + shift);
		}

		/// <summary>
		/// Feeds the 27 content words SD[4..30] of an RMPD carrier into the stream buffer for its
		/// number, and decodes packets as they complete. SD[3] is used for continuity: its high
		/// byte must be the previous high byte plus one modulo 256, and its low byte gives the
		/// words that continue the previous packet.
		/// </summary>
		private void ParseRMPD_1_2(MCI M)
		{
			Int64 t = (((UInt32)M.SD[0] & 0xFFF) << 18 | ((UInt32)M.SD[1] & 0xFFF0) >> 4 | ((UInt32)M.SD[2] & 0x3F) << 12);
			// Time is kept in tenths, seconds × 10 plus the takt nibble, so a carrier that is not
			// strictly later than the last accepted one for this number, including a duplicate, is
			// ignored.
			Int64 Time = t * 10 + ((UInt32)M.SD[1] & 0xF);
			byte Num = (byte)((M.SD[2] & 0xFC00) >> 10);
			//Если МПД более раннее чем записанные, то выкидываем
			if (rmpd_1_2_Times[Num] >= Time) return; else rmpd_1_2_Times[Num] = Time;
			byte HeadRMPD = (byte)(M.SD[3] >> 8);
			byte LenRMPD = (byte)(M.SD[3] & 0xFF);
			//Проверим, что пакет не пропущен или это первый пакет
			bool StartHeadMissed = (((rmpd_1_2_Counters[Num] + 1) & 0xFF) != HeadRMPD && !rmpd_1_2_FirstRun);
			//Записали номер пакета для контроля пропусков
			rmpd_1_2_Counters[Num] = HeadRMPD;
			//Если для этого пакета еше не было найдено начала
			//то надо проверить что номер слова для этого заголовка
			//совпадает с количеством неразобраного в буфере
			//(другими словами все значимые слова на прошлых заголовках
			//считали уже в буфер)
			bool StartCorrect = false;
			// A continuation is accepted only when no carrier was missed and either the pending
			// packet still needs exactly LenRMPD words, or no packet is pending and LenRMPD is 0.
			if (!StartHeadMissed)
			{
				if (rmpd_1_2_StartHead[Num] && rmpd_1_2_BufLens[Num] >= 1)
				{
					// E.g. a header word with length field 5 means 8 words including the header;
					// with 3 words buffered, Rest is 5 and must equal LenRMPD.
					var LenWithHead = ((rmpd_1_2_DataBuf[Num, 0] & 0x3F0) >> 4) + 3;
					var Rest = LenWithHead - rmpd_1_2_BufLens[Num];
					if (Rest == LenRMPD) StartCorrect = true;
				}
				else
				{
					//Нашли что пакет не пропущен, хреново когда этот пакет с лживой фигней, которая -
					//то нужного parNum и неверной длиной, считаем, что это мусор и такой трюк с
					//StartCorrect проверяет, что это нужный для нас заголовок
					if (LenRMPD == 0) StartCorrect = true;
				}
			}
			//Параметр посчитали за разобранный
			int i = 4;
			// If not accepted, whatever is buffered is decoded as far as it goes and then
			// discarded. A continuation of 27 or more words fills the whole carrier, so processing
			// stops; otherwise the continuation words are skipped so the buffer restarts at a
			// packet header. LenRMPD 5 starts copying at SD[9], 22 words.
			if (!StartCorrect)
			{//Декодируем буфер, если надо и очищаем его
				DecodeRMPD_1_2_Buf(Num);
				ClearRMPD_1_2_DataBuf(Num);
				//Если остаток слов на предыдущей выдаче больше 27, то всё однозначно неверно и мы уходим
				if (LenRMPD >= 27) return;
				//Проматываем столько слов сколько считалось со предыдущей выдачи
				i = i + LenRMPD;
				rmpd_1_2_StartHead[Num] = true;
			}

			for (int j = i; j < 31; j++)
			{
				// Appends after the words already held: k runs from BufLens to BufLens + 30 − i.
				int k = rmpd_1_2_BufLens[Num] + j - 4;
				rmpd_1_2_DataBuf[Num, k] = M.SD[j];
			}
			rmpd_1_2_BufLens[Num] += (UInt16)(31 - i);
			rmpd_1_2_StartHead[Num] = true;
			//Раскодируем, если набралось столько, чтобы раскодировать самый первый вошедший параметр
			Int32 LenParam = ((rmpd_1_2_DataBuf[Num, 0] & 0x3F0) >> 4) + 3;
			// Decodes once the first packet's header length plus 3 words are buffered.
			if (LenParam <= rmpd_1_2_BufLens[Num])
				DecodeRMPD_1_2_Buf(Num);
			// One flag serves both numbers, so only the very first accepted carrier after Decode
			// starts skips the counter check.
			rmpd_1_2_FirstRun = false;
		}

		/// <summary>
		/// Unpacks the packet at the front of one stream even if it is incomplete, with Total
		/// limiting which parameters are read. Only when that packet was whole does it shift it out
		/// and recurse while the next one is also whole.
		/// </summary>
		private void DecodeRMPD_1_2_Buf(int rmpdType)
		{
			if (rmpd_1_2_BufLens[rmpdType] < 1) return;
			if (!rmpd_1_2_StartHead[rmpdType]) return;

			// Word 0 holds the type in bits 10–15, the length in bits 4–9 and the takt in bits
			// 0–3; words 1 and 2 are the high and low halves of the seconds. Word 0 = 0x0453 gives
			// type 1, length 5 and takt 3.
			UInt32 BSHV = ((UInt32)rmpd_1_2_DataBuf[rmpdType, 1] << 16) + (UInt32)rmpd_1_2_DataBuf[rmpdType, 2];
			Int32 Takt = (rmpd_1_2_DataBuf[rmpdType, 0] & 0xF);
			Int32 pType = (rmpd_1_2_DataBuf[rmpdType, 0] & 0xFC00) >> 10;
			//Длина параметра в словах
			Int32 pLen = (rmpd_1_2_DataBuf[rmpdType, 0] & 0x3F0) >> 4;

			var Mas = new TMas();
			Int32 Total = rmpd_1_2_BufLens[rmpdType];

			// The payload is copied to Data[0] onward, which is why UnpackRMPD_1_2 subtracts 4
			// from the indices that UnpackMPD uses.
			for (int i = 3; i < pLen + 3; i++)
			{
				Mas.Data[i - 3] = rmpd_1_2_DataBuf[rmpdType, i];
			}

			UnpackRMPD_1_2(Mas, pType, BSHV, Takt, pLen, Total);

			if (rmpd_1_2_BufLens[rmpdType] >= pLen + 3 )
			{
				MoveRMPD_1_2_Buf(rmpdType, pLen + 3);
				if (rmpd_1_2_BufLens[rmpdType] >= 1)
				{
					pLen = (rmpd_1_2_DataBuf[rmpdType, 0] & 0x3F0) >> 4;
					if (rmpd_1_2_BufLens[rmpdType] >= pLen + 3)
						DecodeRMPD_1_2_Buf(rmpdType);
				}
			}
		}

		/// <summary>
		/// Counts or decodes one RMPD packet like UnpackMPD, but for template groups with Type_ 5
		/// and with the payload at Data[0]; realLen is the number of buffered words, which may be
		/// fewer than the header promises.
		/// </summary>
		private unsafe void UnpackRMPD_1_2(TMas M, int Number, UInt32 BSHV, int Takt, int LenMas, int realLen)
		{
			if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
			{
				// Counts use the header length even when fewer words were buffered; the dump
				// prints at most the buffered count.
				NumOfRMPD_1_2InFile++;
				RMPD_1_2Counters[Number]++;
				ObjemRMPD_1_2 += LenMas;
				RMPD_1_2ObjemCounters[Number] += LenMas;

				if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
				{
					string mpd1 = @"  РМПД " + Number.ToString(CultureInfo.InvariantCulture).PadLeft(3) +
								 $@" {_y2000.AddSeconds(BSHV).AddMilliseconds(Takt * 100):dd.MM.yy HH:mm:ss,fff}" + @" : " +
								 M.ToStringRMPD(Math.Min(LenMas, realLen)) + "\n";
					WriteHEX(mpd1);
					WriteHEXRMPD_1_2(mpd1);
				}
				return;
			}

			if (_sbl.HaveUtilRec)
				if (_sbl.RMPD_Util != null)
					WriteToBin(_y2000.AddSeconds(BSHV).AddMilliseconds(Takt * 100).ToOADate(), _sbl.RMPD_Util.Flat_Number, Number);

			bool isFound = false;
			for (var g = 0; g < _sbl.Tree.V.Count; g++)
			{
				if (_sbl.Tree.V[g].Type_ == 5)
				{
					for (var s = 0; s < _sbl.Tree.V[g].V.Count; s++)
					{
						if (_sbl.Tree.V[g].V[s].SubType_ == 0)
						{
							for (var p = 0; p < _sbl.Tree.V[g].V[s].V.Count; p++)
							{
								if (_sbl.Tree.V[g].V[s].V[p].Num_ == Number)
								{
									for (var v = 0; v < _sbl.Tree.V[g].V[s].V[p].V.Count; v++)
									{
										TParam par = _sbl.Tree.V[g].V[s].V[p].V[v];
										//Если у нас запросили мешок, который не выдавался, честно врем, что всё ок
										if (par.mas_shift > (LenMas - 1) * 2 || par.mas_shift > (realLen - 1) * 2) continue;

										DecodedTMIRec rec = new DecodedTMIRec()
										{
											MType = g,
											MSType = s,
											MNum = p,
											PNum = v,
											FlatNumber = par.Flat_Number,
											Time = _y2000.AddSeconds(BSHV).AddMilliseconds(Takt * 100)
										};

										// With mas_shift 0, the index mas_shift / 2 + 3 + 1 − 4 is
										// 0, the first payload word.
										switch (par.par_type)
										{
											case 0: //uint64
												rec.Value = M.Data[par.mas_shift / 2 + 6 + 1 - 4] + M.Data[par.mas_shift / 2 + 5 + 1 - 4] * 65536ul + M.Data[par.mas_shift / 2 + 4 + 1 - 4] * 4294967296ul + M.Data[par.mas_shift / 2 + 3 + 1 - 4] * 281474976710656ul;
												fixed (ulong* gg = &rec.Value)
												{
													rec.CValue = *((double*)gg);
												}
												break;
											case 1://float
												uint temp0 = M.Data[par.mas_shift / 2 + 4 + 1 - 4] + M.Data[par.mas_shift / 2 + 3 + 1 - 4] * 65536u;
												rec.Value = temp0;
												rec.CValue = *((float*)&temp0);
												break;
											case 2://shex
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4] + M.Data[par.mas_shift / 2 + 4 + 1 - 4] * 65536ul;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 3://int
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4] + M.Data[par.mas_shift / 2 + 4 + 1 - 4] * 65536ul;
												long knak = 1;
												double a;
												if ((rec.Value & 0x80000000) != 0)
												{
													knak = -1;
													a = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													a = rec.Value;
												}
												rec.CValue = knak * ((((long)(Math.Round(a))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 4://word
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4];
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 5://int
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4];
												long knak1 = 1;
												double a1;
												if ((rec.Value & 0x00008000) != 0)
												{
													knak1 = -1;
													a1 = ((~rec.Value) & 0x00007FFF) + 1;
												}
												else
												{
													a1 = rec.Value;
												}
												rec.CValue = knak1 * ((((long)(Math.Round(a1))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 6://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0x00fful;
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0xff00) >> 8);
												}
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 7://int
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = (ulong)(M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0x00ff);
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0xff00) >> 8);
												}
												long knak2 = 1;
												double a2;
												if ((rec.Value & 0x0080) != 0)
												{
													knak2 = -1;
													a2 = ((~rec.Value) & 0x0007F) + 1;
												}
												else
												{
													a2 = rec.Value;
												}
												rec.CValue = knak2 * ((((long)(Math.Round(a2))) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 8://uint32
												rec.Value = M.Data[par.mas_shift / 2 + 4 + 1 - 4] + M.Data[par.mas_shift / 2 + 3 + 1 - 4] * 65536ul;
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 9:
												rec.Value = M.Data[par.mas_shift / 2 + 4 + 1 - 4] + M.Data[par.mas_shift / 2 + 3 + 1 - 4] * 65536ul;
												long knakInt = 1;
												double aInt;
												if ((rec.Value & 0x80000000) != 0)
												{
													knakInt = -1;
													aInt = ((~rec.Value) & 0x7FFFFFFF) + 1;
												}
												else
												{
													aInt = rec.Value;
												}
												rec.CValue = knakInt * ((((long)Math.Round(aInt)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 10:
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
											case 11:
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4];
												rec.Value = ((rec.Value & 0x00FF) << 8) + ((rec.Value & 0xFF00) >> 8);
												long knak2_6 = 1;
												double a2_6;
												if ((rec.Value & 0x8000) != 0)
												{
													knak2_6 = -1;
													a2_6 = ((~rec.Value) & 0x7FFF) + 1;
												}
												else
												{
													a2_6 = rec.Value;
												}
												rec.CValue = knak2_6 * ((((long)Math.Round(a2_6)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											case 12://double
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4] + M.Data[par.mas_shift / 2 + 4 + 1 - 4] * 65536ul + M.Data[par.mas_shift / 2 + 5 + 1 - 4] * 4294967296ul + M.Data[par.mas_shift / 2 + 6 + 1 - 4] * 281474976710656ul;
												fixed (ulong* j = &rec.Value)
												{
													rec.CValue = *((double*)j);
												}
												break;
											case 13://float
												uint x = M.Data[par.mas_shift / 2 + 3 + 1 - 4] + M.Data[par.mas_shift / 2 + 4 + 1 - 4] * 65536u;
												rec.Value = x;
												rec.CValue = *((float*)&x);
												break;
											case 14://byte
												if (par.mas_shift % 2 == 0)
												{
													rec.Value = (M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0x00fful);
												}
												else
												{
													rec.Value = (ulong)((M.Data[par.mas_shift / 2 + 3 + 1 - 4] & 0xff00) >> 8);
												}
												long knakInt1_6 = 1;
												double aInt1_6;
												if ((rec.Value & 0x0080) != 0)
												{
													knakInt1_6 = -1;
													aInt1_6 = (rec.Value & 0x007F);
												}
												else
												{
													aInt1_6 = rec.Value;
												}
												rec.CValue = knakInt1_6 * ((((long)Math.Round(aInt1_6)) & (long)par.par_mask) >> (int)par.par_shift);
												break;
											default: //word
												rec.Value = M.Data[par.mas_shift / 2 + 3 + 1 - 4];
												rec.CValue = ((rec.Value & par.par_mask) >> (int)par.par_shift);
												break;
										}

										switch (par.par_outfmt)
										{
											case 4:
												rec.CValue = ((rec.CValue / par.par_scale) + par.par_add_value);
												break;
										}

										WriteToBin(rec.Time.ToOADate(), rec.FlatNumber, rec.CValue);
									}
									isFound = true;
								}
								if (p == _sbl.Tree.V[g].V[s].V.Count - 1)
								{
									isFound = true;
								}
								if (isFound)
									break;
							}
						}
						if (isFound)
							break;
					}
				}
				if (isFound)
					break;
			}
		}

		/// <summary>
		/// Reads the KDR file frame by frame, validates each MCI and dispatches it, writing decoded
		/// triples to SourceBinFileName, which it creates anew. All counters and packet buffers are
		/// reset first, so the instance can decode another file.
		/// </summary>
		private void Decode()
		{
			// SourceBinFileName is truncated; WriteToBin writes through bw on this stream.
			fs = new FileStream(SourceBinFileName, FileMode.Create);
			bw = new BinaryWriter(fs);
			br = new BinaryReader(fs);

			KadrovVFaile = 0;

			BadDKSMCI = 0;
			RazrivovPosledovatelnosti = 0;

			NumOfRSInFile = 0;
			NumOfPMInFile = 0;
			NumOfMPDInFile = 0;
			ObjemMPD = 0;

			MPDCounters = new long[256];
			MPDObjemCounters = new long[256];
			RSTypeCounters = new long[8];
			RSTypeNumCounters = new long[8, 64];

			PMCounters = new long[512];

			NumOfRMPD_1_2InFile = 0;
			ObjemRMPD_1_2 = 0;
			RMPD_1_2Counters = new long[64];
			RMPD_1_2ObjemCounters = new long[64];
			TimeStat = new TMI_DT_STAT("");
			UsedParams.Clear();

			// Буферы МПД и РМПД прошлого файла не переходят в новый
			mpd_buf_cursor = 0;
			// Only RMPD numbers 1 and 2 are ever fed, but all three slots are cleared, and
			// rmpd_1_2_FirstRun makes the first accepted carrier skip the counter check.
			for (int n = 0; n < 3; n++)
				ClearRMPD_1_2_DataBuf(n);
			Array.Clear(rmpd_1_2_Times, 0, rmpd_1_2_Times.Length);
			rmpd_1_2_FirstRun = true;

			int predNumKadr = 0;
			bool isFirst = true;
			long curPrintKadr = 0;

			if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
			{
				InitHEXFiles();
			}

			int part_2000 = 0;

			FileInfo fi = new FileInfo(KDRFilename);
			// Each frame occupies 512 bytes, and a trailing partial frame is ignored.
			long kol_kadr = fi.Length / 512;
			bool isStartStat = false;
			// mod thins time sampling to about one frame in a thousand: 50 000 frames give mod 50,
			// so frames 0, 50, 100 and so on feed TimeStat; with fewer than 1000 frames every
			// frame is sampled.
			long mod = kol_kadr / 1000;
			if (mod == 0)
				mod = 1;
			long kadr_counter = 0;

			List<KDRFrame> frames = new List<KDRFrame>();


			using(BinaryReader bin = new BinaryReader(fi.OpenRead()))
			{
				for (int k = 0; k < kol_kadr; k++)
				{
				// Frame layout: two 32-bit header values, then for each MCI a type word, its SD
				// words and DKS, then 21 trailing words that are read and discarded.
				KDRFrame frame = new KDRFrame()
				{
					NumKdr = bin.ReadUInt32(),
					TimeKdr = bin.ReadUInt32()
				};
				
				for (int i = 0; i < frame.MCIs.Length; i++)
				{
					frame.MCIs[i].TypeMas = bin.ReadUInt16();
					for (int j = 0; j < frame.MCIs[i].SD.Length; j++)
					{
						frame.MCIs[i].SD[j] = bin.ReadUInt16();
					}
					frame.MCIs[i].DKS = bin.ReadUInt16();
				}
				for (int i = 0; i < 21; i++)
				{
					bin.ReadUInt16();
				}


					KadrovVFaile++;

					frames.Add(frame);

					// Frames are handled in batches of 20 480; whatever is left after the last
					// full batch goes through the same handling after the read loop.
					if (frames.Count == 20480)
					{
						foreach(var f in frames)
						{
						
							if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
							{
								// kadr_counter runs on across batches, so which frames are sampled
								// does not depend on the batch size.
								isStartStat = (kadr_counter++ % mod) == 0;
								if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
								{
									WriteHEX(@"***** Кадр № " + curPrintKadr + @" *****" + "\n");
									WriteHEX2(@"***** Кадр № " + curPrintKadr++ + @" *****" + "\n");
								}
							}

							foreach(var m in f.MCIs)
							{
								
								// The top nibble of SD[0] must rise by one per MCI; 15 is stored
								// as −1 so that a following 0 counts as in sequence, and the first
								// MCI seeds predNumKadr so it never counts as a break.
								part_2000 = (m.SD[0] & 0xF000) >> 12;
								if (isFirst)
								{
									predNumKadr = part_2000 - 1;
									isFirst = false;
								}

								if (predNumKadr != part_2000 - 1)
								{
									if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
									{
										WriteHEX("Разрыв последовательности МЦИ\n");
										WriteHEX2("Разрыв последовательности МЦИ\n");
									}
									RazrivovPosledovatelnosti++;
								}

								if (part_2000 == 0xF)
								{
									part_2000 = -1;
								}
								predNumKadr = part_2000;

								// Only DKS-valid MCIs are decoded or sampled for time; invalid
								// ones still go to StatPM or StatRS without raising any counters.
								if (TestDKS(m))
								{
									if (isStartStat)
									{
										TimeStat.Add((m.SD[0] & 0xFFF) << 18 | (m.SD[1] & 0xFFF0) >> 4 | (m.SD[2] & 0x3F) << 12);
									}

									// SD[2] bit 6 clear means PM; set means RS, whose content may
									// additionally be decoded as MPD or RMPD after ParseRS.
									if ((m.SD[2] & 0x40) >> 6 == 0)
									{ // PM Bit
										StatPM(m, true);
										ParsePM(m);
									}
									else
									{ // RS 
										StatRS(m, true);
										ParseRS(m);
										// 0x340 under mask 0x3C0 means bit 6 set and the type
										// field in bits 7–9 equal to 6; only numbers 1 and 2 of
										// that type are passed to ParseRMPD_1_2.
										if ((m.SD[2] & 0x3C0) == 0x340)
										{ //RMPD 1-2
											Byte t = (byte)((m.SD[2] & 0xFC00) >> 10);
											if (t == 1 || t == 2) ParseRMPD_1_2(m);
										}

										// RS type 4 carries MPD content.
										if ((m.SD[2] & 0x380) >> 7 == 4)
										{//MPD
											ParseMPD(m);
										}
									}
								}
								else
								{
									BadDKSMCI++;
									if ((m.SD[2] & 0x40) >> 6 == 0)
									{ // PM bit
										StatPM(m, false);
									}
									else
									{ // RS
										StatRS(m, false);
									}
								}
							}
						}
						frames.Clear();
					}
				}
			}

			foreach (KDRFrame f in frames)
			{
				if ((Settings.PROT_MODE >= 6) && (Settings.PROT_MODE <= 8))
				{
					isStartStat = (kadr_counter++ % mod) == 0;
					if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
					{
						WriteHEX(@"***** Кадр № " + curPrintKadr + @" *****" + "\n");
						WriteHEX2(@"***** Кадр № " + curPrintKadr++ + @" *****" + "\n");
					}
				}

				foreach (MCI m in f.MCIs)
				{
					part_2000 = (m.SD[0] & 0xF000) >> 12;
					if (isFirst)
					{
						predNumKadr = part_2000 - 1;
						isFirst = false;
					}
					if (predNumKadr != part_2000 - 1)
					{
						if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
						{
							WriteHEX("Разрыв последовательности МЦИ\n");
							WriteHEX2("Разрыв последовательности МЦИ\n");
						}

						RazrivovPosledovatelnosti++;
					}
					if (part_2000 == 0xF)
					{
						part_2000 = -1;
					}
					predNumKadr = part_2000;

					if (TestDKS(m))
					{
						if (isStartStat)
						{
							TimeStat.Add((m.SD[0] & 0xFFF) << 18 | (m.SD[1] & 0xFFF0) >> 4 | (m.SD[2] & 0x3F) << 12);
						}

						if ((m.SD[2] & 0x40) >> 6 == 0)
						{ // PM Bit
							StatPM(m, true);
							ParsePM(m);
						}
						else
						{ // RS 
							StatRS(m, true);
							ParseRS(m);
							if ((m.SD[2] & 0x3C0) == 0x340)
							{
								//RMPD 1-2
								Byte t = (byte)((m.SD[2] & 0xFC00) >> 10);
								if (t == 1 || t == 2) ParseRMPD_1_2(m);
							}

							if ((m.SD[2] & 0x380) >> 7 == 4)
							{
								ParseMPD(m);
							}
						}
					}
					else
					{
						BadDKSMCI++;
						if ((m.SD[2] & 0x40) >> 6 == 0)
						{ // PM bit
							StatPM(m, false);
						}
						else
						{ // RS 
							StatRS(m, false);
						}
					}
				}
			}

			// The hex writers are flushed and closed before the binary stream.
			if ((Settings.PROT_MODE >= 7) && (Settings.PROT_MODE <= 8))
			{
				CloseHEXFiles();
			}

			bw.Close();
			br.Close();
			fs.Close();
		}

		/// <summary>
		/// 256 words: ParseMPD resets the cursor once it passes 228, so a 28-word append always
		/// fits.
		/// </summary>
		private class TMPDBuf
		{
			public UInt16[] Data = new UInt16[256];
			public TMPDBuf()
			{
				for (int i = 0; i < Data.Length; i++)
				{
					Data[i] = 0;
				}
			}
		}

		/// <summary>
		/// A 70-word packet image: the MPD payload sits at Data[4] onward and the RMPD payload at
		/// Data[0] onward, hence the two kinds of print method.
		/// </summary>
		private class TMas
		{
			public readonly UInt16[] Data = new UInt16[70];
			public TMas()
			{
				for (int i = 0; i < Data.Length; i++)
				{
					Data[i] = 0;
				}
			}

			/// <summary>
			/// Prints Length words starting at index 4, four hex digits each.
			/// </summary>
			public string ToString_(ulong Length)
			{
				string result = "";
				for (ulong i = 4; i < Length + 4; i++)
				{
					result += $"{Data[i]:X4} ";
				}
				return result;
			}
			public string ToString_(int Length)
			{
				string result = "";
				for (int i = 4; i < Length + 4; i++)
				{
					result += $"{Data[i]:X4} ";
				}
				return result;
			}
			public string ToStringRMPD(int Length)
			{
				string result = "";
				for (int i = 0; i < Length; i++)
				{
					result += $"{Data[i]:X4} ";
				}
				return result;
			}
		}

		/// <summary>
		/// Per-number RMPD state, indexed by 1 or 2: the last SD[3] high byte for gap checks,
		/// whether the buffer begins at a packet header, the buffered words and their count, and
		/// the last accepted time in tenths.
		/// </summary>
		private readonly byte[] rmpd_1_2_Counters = new byte[3];

		private readonly bool[] rmpd_1_2_StartHead = new bool[3];
		private bool rmpd_1_2_FirstRun = true;

		private readonly UInt16[,] rmpd_1_2_DataBuf = new UInt16[3, 512];
		private readonly UInt16[] rmpd_1_2_BufLens = new UInt16[3];
		private readonly Int64[] rmpd_1_2_Times = new Int64[3];

		/// <summary>
		/// Histogram of sampled BSHV seconds in buckets of Settings.StatDeltaTime; Add keeps the
		/// raw extremes, and GetMid trims rare and dominant buckets to give a statistical range and
		/// mean.
		/// </summary>
		public class TMI_DT_STAT : IComparable<TMI_DT_STAT>
		{
			private readonly List<long> BSHV = new List<long>();
			private readonly List<long> Count = new List<long>();

			public long MinBSHVAll = Int64.MaxValue;
			public long MaxBSHVAll = Int64.MinValue;
			public long MidBSHVAll;
			public long MinBSHVStat = Int64.MaxValue;
			public long MaxBSHVStat = Int64.MinValue;
			public long MidBSHVStat;

			public string FileName;

			public long CountAll;

			public TMI_DT_STAT(string fileName)
			{
				FileName = fileName;
			}

			public override string ToString()
			{
				return FileName;
			}

			/// <summary>
			/// Orders by MidBSHVStat, which holds a value only if the caller stored GetMid's result
			/// there, as WriteStatistic does.
			/// </summary>
			int IComparable<TMI_DT_STAT>.CompareTo(TMI_DT_STAT obj)
			{
				if (MidBSHVStat > obj.MidBSHVStat)
				{
					return 1;
				}

				return MidBSHVStat < obj.MidBSHVStat ? -1 : 0;
			}

			public void Add(long bshv)
			{
				// Rounds down to a bucket start, so StatDeltaTime must be non-zero: with 60, 125
				// goes to 120. Finding the bucket is a linear search over the list.
				long res = (bshv / Settings.StatDeltaTime) * Settings.StatDeltaTime;
				if (BSHV.Contains(res))
				{
					Count[BSHV.IndexOf(res)]++;
				}
				else
				{
					BSHV.Add(res);
					Count.Add(1);
				}

				MinBSHVAll = Math.Min(MinBSHVAll, res);
				MaxBSHVAll = Math.Max(MaxBSHVAll, res);
				// MidBSHVAll is the midpoint of the extreme buckets, not an average of the
				// samples.
				MidBSHVAll = (MaxBSHVAll + MinBSHVAll) / 2;

				CountAll++;
			}

			/// <summary>
			/// Drops buckets whose sample count is below 2.5 % or above 97.5 % of CountAll / hard,
			/// and returns the integer mean of the kept bucket starts while widening MinBSHVStat
			/// and MaxBSHVStat from them. E.g. 1000 samples at hard 1 give p 25 and q 975, so a
			/// bucket with 10 samples is dropped.
			/// </summary>
			public int GetMid(int hard)
			{
				long countAll = CountAll;
				if (hard > 1) countAll /= hard;

				//Порог нижней
				long p = (long)(countAll / 100f * 2.5f);
				if (p == 0) p = 1;
				//Порог верхней
				long q = (long)(countAll / 100f * 97.5f);
				if (q == 0) q = p + 1;


				List<int> bad_ind = new List<int>();
				List<int> good_ind = new List<int>();
				for (int i = 0; i < Count.Count; i++)
				{
					//Нижнюю и верхнюю 2,5% срезаем
					if (Count[i] < p || Count[i] > q)
					{
						bad_ind.Add(i);
					}
					else
					{
						good_ind.Add(i);
					}
				}

				// Once the count is divided down to 0 the thresholds no longer change, so the
				// division stops there.
				if (Count.Count > 1 && countAll > 0)
				{
					// When nothing survives, or dropped buckets outnumber kept ones more than
					// tenfold, it retries with a larger divisor, which lowers both thresholds;
					// with a single bucket no retry happens.
					if (good_ind.Count == 0 || bad_ind.Count > good_ind.Count * 10)
					{
						int hard_ = hard + 1;
						return GetMid(hard_);
					}
				}

				double mid_bshv = 0;
				if (good_ind.Count > 0)
				{
					//Количество неотброшенных значений
					for (int i = 0; i < good_ind.Count; i++)
					{
						MinBSHVStat = Math.Min(MinBSHVStat, BSHV[good_ind[i]]);
						MaxBSHVStat = Math.Max(MaxBSHVStat, BSHV[good_ind[i]]);
						mid_bshv += BSHV[good_ind[i]];
					}
				}
				else
				{
					// With no kept bucket, the first bucket stands in; this needs at least one
					// sample, which WriteStatistic ensures by checking CountAll first.
					MinBSHVStat = Math.Min(MinBSHVStat, BSHV[0]);
					MaxBSHVStat = Math.Max(MaxBSHVStat, BSHV[0]);
					mid_bshv += BSHV[0];
				}

				// The mean is truncated to int, so bucket starts must stay within Int32 range.
				int result = (int)(mid_bshv / (good_ind.Count > 0 ? good_ind.Count : 1));
				return result;
			}
		}
	}
}
