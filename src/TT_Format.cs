/*
 * Builds the binary TT layout. Each parameter header record is 53 bytes: a 2-byte ID, 1 show byte,
 * 1 type byte, an 8-byte coefficient, 1 size byte, five 2-byte indices and a length-prefixed ASCII
 * name padded to 30 bytes. Each data record has an 8-byte prefix (2-byte size, 2-byte ID, float
 * time) followed by the value bytes. XML_Var_BitSet, XMI_Param, TT_Head and SimpleTT.MakeTT each
 * emit that same header layout. SaveBinToTT streams binary records into a series of TT files,
 * using one header per template entry. TT_Arr and its sign variants compare by array number or
 * word name.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using worker2;

public class XML_Var_BitSet : XML_Var_Subparam
	{
		public int Start;
		public int Length;
		public string Show;

		public override string ToString()
		{
			// With a Var named X, Start 3 and Length 4, this gives "X/03-06": the end bit is
			// inclusive, and both numbers are padded to two digits.
			return $"{Var.Name}/{Start:d02}-{Start + Length - 1:d02}";
		}

		public override string Get_Description()
		{
			// Without value labels, only the name is returned; otherwise the name line is followed
			// by "key - text" lines in ascending key order, joined by '\n'.
			if (Values.Count == 0)
				return Name;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(Name);

			List<string> list = new List<string>();
			foreach (int i in Values.Keys.OrderBy(x => x))
				list.Add(string.Format("{0} - {1}", i, Values[i]));

			sb.Append(string.Join("\n", list));
			return sb.ToString();
		}

		public override byte[] GetData()
		{
			// Fields go in fixed order to total 2+1+1+8+1+10+30 = 53 bytes; the show, type and
			// coefficient are fixed to 1, unsigned and 1.0 here.
			List<byte> data = new List<byte>(53);

			//ID (2byte)
			data.AddRange(BitConverter.GetBytes(ID));

			//Показывать выбранное значение (1byte)
			data.Add(1);

			//Тип (1byte) - беззнаковый
			data.Add(0);

			//Коэффициент (8 байт): 1
			data.AddRange(BitConverter.GetBytes(1.0));

			//Размер (1byte): 8/16/32/64 - выбрать нужный
			byte size = 8;
			// Picks the smallest width that holds the bit count: Length 12 gives 16, 17 gives 32,
			// 33 gives 64, and 8 or less stays 8.
			if (Length > 32)
				size = 64;
			else if (Length > 16)
				size = 32;
			else if (Length > 8)
				size = 16;
			data.Add(size);

			//Определяемые пользователем индексы (5 x 2byte): 1
			byte[] indexes = BitConverter.GetBytes((UInt16)1);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);

			//Имя параметра (30 байт)
			byte[] name = System.Text.Encoding.ASCII.GetBytes(string.Format("{0}/{1:d02}-{2:d02}", Var.Name, Start, Start + Length - 1));
			// The name is stored as a length byte, then the bytes, then zero padding to 30 in
			// total, so the name must encode to at most 29 ASCII bytes or the padding array length
			// goes negative and this throws.
			data.Add((byte)name.Length);
			data.AddRange(name);
			byte[] end = new byte[30 - name.Length - 1];
			data.AddRange(end);

			return data.ToArray();
		}

		public Dictionary<int, string> Values = new Dictionary<int, string>();
	}
public class XML_Array_Word
	{
		public XML_Var Var;
		public int Number; // Номер слова
		public int Beg;
		public int Qntt;
		public int Var_beg;

		public override string ToString() { return Number + " " + Var.ToString(); }
	}
public class XMI_Param : I_TT_Head_With_ID
	{
		/// <summary>
		/// Тип
		/// </summary>
		public byte TT_Type = 2;
		/// <summary>
		/// Виды отображения
		/// </summary>
		public byte TT_Show = 1;
		/// <summary>
		/// Размер
		/// </summary>
		public byte TT_Size = 64;
		/// <summary>
		/// Коэффициент
		/// </summary>
		public double TT_Coeff = 1;
		/// <summary>
		/// Присвоенное имя
		/// </summary>
		public string Name;
		/// <summary>
		/// GetData writes TT_Coeff, not this field, so setting Coeff alone does not change the
		/// written coefficient.
		/// </summary>
		public double Coeff;

		public override string ToString()
		{
			return Name;
		}
		public override string Get_Description()
		{
			return Name;
		}
		public override byte[] GetData()
		{
			// Same 53-byte layout as the other headers, but show, type, size and coefficient come
			// from the TT_ fields, whose defaults are 1, 2, 64 and 1.
			List<byte> data = new List<byte>(53);
			//ID (2byte)
			data.AddRange(BitConverter.GetBytes(ID));
			//Показывать выбранное значение (1byte)
			data.Add(TT_Show);
			//Тип (1byte)
			data.Add(TT_Type);
			//Коэффициент (8 байт)
			data.AddRange(BitConverter.GetBytes(TT_Coeff));
			//Размер (1byte)
			data.Add(TT_Size);
			//Определяемые пользователем индексы (5 x 2byte): 1
			byte[] indexes = BitConverter.GetBytes((UInt16)1);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);
			data.AddRange(indexes);
			//Имя параметра (30 байт)
			byte[] name = System.Text.Encoding.ASCII.GetBytes(Name);
			data.Add((byte)name.Length);
			data.AddRange(name);
			byte[] end = new byte[30 - name.Length - 1];
			data.AddRange(end);

			return data.ToArray();
		}
	}
public class TTData
	{
		/// <summary>
		/// В байтах
		/// </summary>
		public UInt16 size;
		public UInt16 ID;
		/// <summary>
		/// От начала файла в секундах
		/// </summary>
		public float time;
		public byte[] data;

		/// <summary>
		/// The size field is written as given, not computed from data, so the caller must set it to
		/// 8 plus the data length for the record to be consistent.
		/// </summary>
		public byte[] Get_Data()
		{
			var res = new byte[8 + data.Length];
			Array.Copy(BitConverter.GetBytes(size), 0, res, 0, 2);
			Array.Copy(BitConverter.GetBytes(ID), 0, res, 2, 2);
			Array.Copy(BitConverter.GetBytes(time), 0, res, 4, 4);
			Array.Copy(data, 0, res, 8, data.Length);
			return res;
		}
	}
public static class SimpleTT
	{
		static FileStream MakeTT(string tt_base_name, int part_num, DateTime tt_base_time, List<FlatRecord> shablon)
		{

			// The part number is padded to two digits and the base time is stamped into the name,
			// so each part of one conversion gets its own file.
			FileStream fs = new FileStream($"{tt_base_name}-{part_num:D02}-{tt_base_time:yyyy_MM_dd_HH_mm_ss_fff}.tt", FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			const string fileheader = "TM2_";
			var header = System.Text.ASCIIEncoding.ASCII.GetBytes(fileheader);
			fs.Write(header, 0, 4);
			const UInt32 len_header = 4;
			// The size field counts the 4-byte tag plus 53 bytes per template entry; ten entries
			// give 4 + 530 = 534.
			uint file_size = (uint)(len_header + 53 * shablon.Count);
			fs.Write(BitConverter.GetBytes(file_size), 0, 4);
			var obr = BitConverter.GetBytes((UInt16)1);
			foreach (var str in shablon)
			{
				// Every template entry is written as float type, 64-bit size, coefficient 1 and
				// indices 1, and it keeps its own ID and name.
				List<byte> data = new List<byte>(53);
				//ID (2byte)
				data.AddRange(BitConverter.GetBytes((UInt16)str.ID));
				//Показывать выбранное значение (1byte)
				data.Add(1);
				//Тип (1byte) - float
				data.Add(2);
				//Коэффициент (8 байт): 1
				data.AddRange(BitConverter.GetBytes((double)1));
				//Размер (1byte)
				data.Add(64);
				//Определяемые пользователем индексы (5 x 2byte): 1
				data.AddRange(obr);
				data.AddRange(obr);
				data.AddRange(obr);
				data.AddRange(obr);
				data.AddRange(obr);
				//Имя параметра (30 байт)
				byte[] name = System.Text.Encoding.ASCII.GetBytes(str.Name);
				data.Add((byte)name.Length);
				data.AddRange(name);
				byte[] end = new byte[30 - name.Length - 1];
				data.AddRange(end);
				fs.Write(data.ToArray(), 0, data.Count);
			}
			return fs;
		}

		public static void SaveBinToTT(string binFileName, string resFileName, List<FlatRecord> shablon)
		{
			DateTime amks_beg = new DateTime(1899, 12, 30, 0, 0, 0, 0); //точный
			MyFile file = new MyFile(binFileName, FileMode.Open);

			// An empty input returns before any TT file is created; otherwise fs would stay null
			// and the Flush below would fail.
			if (file.fs.Length == 0)
			{
				file.Close();
				return;
			}

			FileInfo fileTTinfo = new FileInfo(resFileName);

			// Strips the extension from the full path, so only the base name is kept and MakeTT
			// can append the part suffix.
			string shortTTName = fileTTinfo.FullName.Substring(0, fileTTinfo.FullName.LastIndexOf(fileTTinfo.Extension, StringComparison.Ordinal));
			int part = 0;
			TimeSpan interval = TimeSpan.FromDays(120);
			DateTime tt_base_time = new DateTime();
			DateTime record_time;
			FileStream fs = null;
			while (file.fs.Position < file.fs.Length)
			{
				MyRecord rec = new MyRecord(ref file.br);
				// SBLID is a 1-based position in the template list, so 1 selects shablon[0]; a
				// value of 0 or one past the count throws.
				var str = shablon[(int)rec.SBLID - 1];
				// Time is a day count from 1899-12-30 with a fractional part, so 1.5 becomes
				// 1899-12-31 12:00.
				record_time = amks_beg.AddMilliseconds(rec.Time * 86400000.0);
				// Duration() is absolute, so a jump of more than 120 days either forward or
				// backward from the current part's base time closes that file and opens the next
				// part.
				if (fs == null || (record_time - tt_base_time).Duration() > (interval))
				{
					if (fs != null)
						fs.Close();
					tt_base_time = record_time;
					fs = MakeTT(shortTTName, part++, tt_base_time, shablon);
				}
				TTData record = new TTData();
				record.ID = (UInt16)str.ID;
				// 16 is the 8-byte prefix plus 8 value bytes, so it matches only when the value's
				// bytes are 8 long.
				record.size = 16;
				record.data = BitConverter.GetBytes(rec.Value);
				// Record times are seconds relative to the base time of the part file they are
				// written to, not to the whole conversion.
				record.time = (float)(record_time - tt_base_time).TotalSeconds;
				
				var data_bytes = record.Get_Data();
				fs.Write(data_bytes, 0, data_bytes.Length);
			}
			fs.Flush();
			fs.Close();
			file.Close();
		}
	}
public class Constants
	{
		public const int LENGTH_ARINC = 0x10;
		public const int LENGTH_MKO = 0x20;
	}
public class TT
	{
		public List<TT_Head> Headers { get; set; }
		public List<TT_Data_Block> Data_Blocks { get; set; }

		public TT(string file_name)
		{
			Headers = new List<TT_Head>();
			Data_Blocks = new List<TT_Data_Block>();
		}
	}
public class TT_Head						
	{
		/// <summary>
		/// The counter is static, so every TT_Head built from a TFD_VAR shares one sequence; call
		/// Reset_ID before building a new set for the IDs to start at 1 again.
		/// </summary>
		private static UInt16 _next_id = 1;
		public static UInt16 Get_Next_ID() { UInt16 res = _next_id; _next_id++; return res; }
		public static void Reset_ID() { _next_id = 1; }

		public UInt16 Id { get; set; }		//ID (2byte)
		public Show_enum Show { get; set; }		//Показывать выбранное значение (1byte)
		public Type_enum Type { get; set; }		//Тип (1byte)
		public double Cfcnt { get; set; }		//Коэффициент (8 байт)
		public byte Size { get; set; }		//Размер (1byte): 8/16/32 - выбрать нужный
		public UInt16 Dim0 { get; set; }		//Определяемые пользователем индексы (5 x 2byte): 1
		public UInt16 Dim1 { get; set; }
		public UInt16 Dim2 { get; set; }
		public UInt16 Dim3 { get; set; }
		public UInt16 Dim4 { get; set; }
		public string Name { get; set; }		//Имя параметра (30 байт)
		public string Comment { get; set; }      // это только для себя

		public override string ToString() { return Name; }

		public byte[] GetData()
		{
			List<byte> data = new List<byte>(53);
			data.AddRange(BitConverter.GetBytes(Id));
			data.Add((byte)Show);
			data.Add((byte)Type);
			data.AddRange(BitConverter.GetBytes(Cfcnt));
			data.Add(Size);
			data.AddRange(BitConverter.GetBytes(Dim0));
			data.AddRange(BitConverter.GetBytes(Dim1));
			data.AddRange(BitConverter.GetBytes(Dim2));
			data.AddRange(BitConverter.GetBytes(Dim3));
			data.AddRange(BitConverter.GetBytes(Dim4));
			byte[] name = System.Text.Encoding.ASCII.GetBytes(Name);
			data.Add((byte)name.Length);
			data.AddRange(name);
			// As in the other headers, a name longer than 29 ASCII bytes makes this padding length
			// negative.
			byte[] end = new byte[30 - name.Length - 1];
			data.AddRange(end);

			return data.ToArray();
		}

		public TT_Head() { }
		public TT_Head(TFD_VAR v)
		{
			Id = Get_Next_ID();
			Dim0 = Dim1 = Dim2 = Dim3 = Dim4 = 1;
			Name = v.name;
			Comment = v.comment;
			Cfcnt = v.coefficient;
			Size = (byte)v.size;
			
			// Unrecognised show strings fall back to hexadecimal and unrecognised type strings
			// fall back to unsigned; matching ignores case.
			switch (v.show.ToUpper())
			{
				case "BIN": Show = Show_enum.Двоичный; break;
				case "DEC": Show = Show_enum.Десятичный; break;
				case "HEX": Show = Show_enum.Шестнадцатеричный; break;
				default: Show = Show_enum.Шестнадцатеричный; break;
			}

			switch (v.type.ToLower())
			{
				case "unsigned": Type = Type_enum.Беззнаковый; break;
				case "signed": Type = Type_enum.Знаковый; break;
				case "float": Type = Type_enum.Float; break;
				default: Type = Type_enum.Беззнаковый; break;
			}
		}
	}
public class TT_Data_Block
	{
		public TT_Head Header { get; set; }
		public float Time { get; set; }
		public byte[] Data { get; set; }
		public byte[] GetData()
		{
			List<byte> data = new List<byte>();
			// The size covers the 8-byte prefix plus the data, so 8 data bytes give 16.
			UInt16 size = (UInt16)(Data.Length + 8);
			data.AddRange(BitConverter.GetBytes(size));
			data.AddRange(BitConverter.GetBytes(Header.Id));
			data.AddRange(BitConverter.GetBytes(Time));
			data.AddRange(Data);
			return data.ToArray();
		}
	}
public class TT_Arr_Word
	{
		public UInt16 ID { get; set; }
		public byte beg { get; set; }
		public byte qntt { get; set; }
		public byte varbeg { get; set; }
		public string name { get; set; }
		public override string ToString() => name;
	}
public class TT_Arr
	{
		/// <summary>
		/// Holds 16 word slots; Set_Word counts an out-of-range index in _errors instead of
		/// throwing, but the indexer reads bv directly and does no range check.
		/// </summary>
		protected TT_Arr_Word[] bv = new TT_Arr_Word[16];
		protected int _number = 0;
		protected int _errors = 0;
		public void Set_Word(int index, TT_Arr_Word word) { if (0 <= index && index < 0x10) bv[index] = word; else _errors++; }
		public void Set_Number(int num) { _number = num; }
		public int Get_Number() => _number;
		public int Get_Errors() => _errors;
		public TT_Arr_Word this[int index] => bv[index];

		/// <summary>
		/// Comparison is by array number only. When either side is null, == returns false and !=
		/// returns true, even if both sides are null.
		/// </summary>
		public static bool operator !=(TT_Arr a, TT_Arr b) { if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return true; else return a._number != b._number; }
		public static bool operator ==(TT_Arr a, TT_Arr b)
		{ if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false; return a._number == b._number; }
		public override bool Equals(object obj)
		{
			var item = obj as TT_Arr;
			if (item != null)
			{
				return this == item;
			}
			// Objects that are not TT_Arr fall back to reference equality.
			return base.Equals(obj);
		}
		public override int GetHashCode()
		{
			
			return _number.GetHashCode();
		}
	}
public class TT_Sign
{
	public int index = 0;
	public int length = 0;
	public int show = 0;
	public int value = 0;
	public string name;
	public override string ToString() => name;
}

public class TT_ComboSign : TT_Sign
{
	public List<TT_Sign> combos = new List<TT_Sign>();
}

public class TT_Sign_Word : TT_Arr_Word
{
	public List<TT_ComboSign> signs = new List<TT_ComboSign>();

	/// <summary>
	/// Words compare by name, so both operands must be non-null, and GetHashCode below also needs a
	/// non-null name.
	/// </summary>
	public static bool operator !=(TT_Sign_Word a, TT_Sign_Word b) { return a.name != b.name; }
	public static bool operator ==(TT_Sign_Word a, TT_Sign_Word b) {  return a.name == b.name; }
	public override bool Equals(object obj)
	{
		var item = obj as TT_Sign_Word;
		if (!ReferenceEquals(item, null))
		{
			return this == item;
		}
		return base.Equals(obj);
	}
	public override int GetHashCode()
	{
		
		return name.GetHashCode();
	}
}

public class TT_SignHead : TT_Head
{
	public bool not_first = false;
	public List<TT_Sign> signs = new List<TT_Sign>();
}

public class TT_Sign_Array : TT_Arr
{
	/// <summary>
	/// This array is separate from the base bv, so words set here are seen only through this
	/// class's indexer and not through the TT_Arr indexer.
	/// </summary>
	protected TT_Sign_Word[] _words = new TT_Sign_Word[16];

	/// <summary>
	/// This overload does no range check and does not touch _errors; it is chosen whenever the
	/// argument is typed TT_Sign_Word.
	/// </summary>
	public void Set_Word(int index, TT_Sign_Word word) { _words[index] = word; }
	public new TT_Sign_Word this[int index] => _words[index];

	/// <summary>
	/// These operators compare _number directly, so unlike the base operators they dereference both
	/// operands.
	/// </summary>
	public static bool operator !=(TT_Sign_Array a, TT_Sign_Array b) { return a._number != b._number; }
	public static bool operator ==(TT_Sign_Array a, TT_Sign_Array b) { return a._number == b._number; }
	public override bool Equals(object obj)
	{
		var item = obj as TT_Sign_Array;
		if (!ReferenceEquals(item, null))
		{
			return this == item;
		}
		return base.Equals(obj);
	}
	public override int GetHashCode()
	{

		return _number.GetHashCode();
	}
}
