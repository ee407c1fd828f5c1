/*
 * Loads parameter templates from XML files into lists and lookup dictionaries, saves them back,
 * and writes them out as binary headers or a text table. The constructor resets the shared ID
 * counter and reads the digital template first. The sign template is then matched against the
 * digital parameter names, so the two files are loaded only as a pair. The analog file is read on
 * its own. Shbl gathers parameters, bits and bitsets in ID order; Write_Shbl lists it, and
 * Write_Head_Used encodes any chosen heads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

//Важно! Даже если xml-файл в кодировке utf-8 - комментарии в нем должны быть в кодировке Windows-1251
/// <summary>
/// Класс Template_XML описывает шаблон полей структуры Телеметрии
/// В сборке используются 2 шаблона: 
/// 1. На данные (plt_data_2007_v12_2EA5D7E9.xml)
/// 2. На признки    (plt_sign_2007_v12_2EA5D7E9.xml)
/// 
/// Ниже ппредставлен пример файла на данные:
///     <?xml version="1.0" encoding="utf-8"?>
///     <TFD_Telemetry_data_file xmlns="">
///       <Variable_Description>
///         <Vars Count="2">
///           <Var name="TEST_1" size="16" type="unsigned"  coefficient="0.3051757813" show="HEX" comment="Параметр 1"/>
///           <Var name="TEST_2" size="8" type="signed"  coefficient="1" show="DEC" comment="Параметр 2"/>
///         </Vars>
///       </Variable_Description>
///       <Arrays_Description>
///         <Arrays Count="2">
///           <Array Number="0" Count="3">
///             <Word name="TEST_1" Number="0" beg="0" qntt="1" var_beg="0"/>
///             <Word name="TEST_1" Number="0" beg="0" qntt="1" var_beg="0"/>
///             <Word name="TEST_1" Number="0" beg="0" qntt="1" var_beg="0"/>
///           </Array>
///           <Array Number="1" Count="1">
///             <Word name="TEST_2" Number="1" beg="0" qntt="1" var_beg="0"/>
///           </Array>
///         </Arrays>
///     </Arrays_Description>
///   </TFD_Telemetry_data_file>
/// </summary>
public class Template_XML
{
	/// <summary>
	/// Windows-1251 encoding, used for the description records written by Write_Head_Used.
	/// </summary>
	private static Encoding cp1251 = Encoding.GetEncoding(1251);
    public List<XML_Var> Variables_List = new List<XML_Var>();
    /// <summary>
    /// Keyed by the ID given at load time. Holds only the first parameter of each name.
    /// </summary>
    public Dictionary<UInt16, XML_Var> Variables_Dictionary_ID = new Dictionary<ushort, XML_Var>();
    public Dictionary<string, XML_Var> Variables_Dictionary_Name = new Dictionary<string, XML_Var>();

    public List<XML_Array> Arrays_List = new List<XML_Array>();
    public Dictionary<int, XML_Array> Arrays_Dictionary_Number = new Dictionary<int, XML_Array>();

	/// <summary>
	/// Every loaded head in load order: all parameters first, then the bits and bitsets from the
	/// sign file.
	/// </summary>
	public List<I_TT_Head_With_ID> Shbl = new List<I_TT_Head_With_ID>();
	public List<XMI_Param> Analog_Parameters = new List<XMI_Param>();

	public Template_XML(string file_name_digit, string file_name_sign, string file_name_atmi = null)
    {
        Log.Write("Загрузка шаблонов");
        // Resetting here makes the IDs of this template set start again at 1.
        XML_Var.Reset_IDs();
        //Загрузка файла с шаблоном цифровых параметров:
		if (!string.IsNullOrEmpty(file_name_digit) && !string.IsNullOrEmpty(file_name_sign)) {
			// The file is opened read-only with shared read access, so other readers are not
			// blocked while it loads.
			using (FileStream fs = new FileStream(file_name_digit, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
			{
				XmlSerializer formatter = new XmlSerializer(typeof(TFD_Telemetry_data_file));
				TFD_Telemetry_data_file data = (TFD_Telemetry_data_file)formatter.Deserialize(fs);
				foreach (TFD_VAR v in data.Variable_Description.Vars)
				{
					// An ID is taken before the duplicate check, so a rejected duplicate leaves a
					// gap in the ID sequence.
					XML_Var var = new XML_Var() {
						ID = XML_Var.Get_Next_ID(), Name = v.name.Trim(), Coeff = v.coefficient,
						Comment = v.comment, Show = v.show, Size = v.size, Type = v.type
					};
					Console.WriteLine(var.Name);
					// For a repeated name only the first definition is kept; later ones are logged
					// and dropped.
					if (!Variables_Dictionary_Name.ContainsKey(var.Name))
					{
						Variables_List.Add(var);
						Variables_Dictionary_ID.Add(var.ID, var);
						Variables_Dictionary_Name.Add(var.Name, var);
						Shbl.Add(var);
					}
					else
						Log.Write("ОШИБКА В ШАБЛОНЕ: Повторное опеределение параметра " + var.Name);
				}
				Log.Write("Загружено параметров: " + Variables_List.Count);

				// Each word is resolved to an already loaded parameter by its trimmed name. Words
				// with unknown names are logged and skipped.
				foreach (TFD_ARR a in data.Arrays_Description.Arrays)
				{
					XML_Array array = new XML_Array() { Number = a.Number };
					foreach (TFD_WRD w in a.Words)
					{
						string name = w.name.Trim();
						if (Variables_Dictionary_Name.ContainsKey(name))
						{
							XML_Array_Word array_word = new XML_Array_Word() { Number = w.Number, Var = Variables_Dictionary_Name[name], Beg = w.beg, Qntt = w.qntt, Var_beg = w.var_beg };
							array.Variables_List.Add(array_word);
							// Several words may share a Number, so each slot holds a list.
							if (!array.Variables_Dictionary_Num.ContainsKey(array_word.Number))
								array.Variables_Dictionary_Num.Add(array_word.Number, new List<XML_Array_Word>());
							array.Variables_Dictionary_Num[array_word.Number].Add(array_word);
						}
						else
							Log.Write(string.Format("Для массива №{0} указан неизвестный параметр: {1}", a.Number, name));
					}
					Arrays_List.Add(array);
					// Dictionary.Add throws on a repeated array Number.
					Arrays_Dictionary_Number.Add(array.Number, array);
				}
			}

			//Читаем шаблон признаков в соответствии с записями в файле телеметрии
			using (FileStream fs = new FileStream(file_name_sign, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
			{
				XmlSerializer formatter = new XmlSerializer(typeof(ERFD_ReportFormatDescr));
				ERFD_ReportFormatDescr data = (ERFD_ReportFormatDescr)formatter.Deserialize(fs);
				// If the sign file has no variables, no subparameters are added and the count
				// logged is 0.
				ERFD_Var[] arr = data.Vars.DigitalSets.Vars;
				int sbl_count = 0;
				if (arr != null)
					for (int i = 0; i < arr.Length; i++)
					{
						ERFD_Var erfd_var = arr[i];
						// Sign entries are matched to parameters by name, trimmed as the digital
						// names are.
						if (Variables_Dictionary_Name.ContainsKey(erfd_var.origName.Trim()))
						{
							//Прочитали параметр с признаками. Теперь смотрим на структуру признаков и добавляем параметры в словарь с шаблонами
							XML_Var xml_var = Variables_Dictionary_Name[erfd_var.origName.Trim()];
							if (erfd_var.Bits != null)
							{
								foreach (ERFD_Bit bit in erfd_var.Bits)
								{
									// Bits and bitsets get IDs from the same counter, continuing
									// after the last parameter ID.
									XML_Var_Bit xml_var_bit = new XML_Var_Bit() { ID = XML_Var.Get_Next_ID(), Var = xml_var, Index = bit.index, Name = bit.signalName };
									xml_var.Bits.Add(xml_var_bit);
									Shbl.Add(xml_var_bit);
									sbl_count++;
								}
							}
							if (erfd_var.Bitsets != null)
							{
								foreach (ERFD_Bitset bitset in erfd_var.Bitsets)
								{
									XML_Var_BitSet xml_var_bitset = new XML_Var_BitSet() { ID = XML_Var.Get_Next_ID(), Var = xml_var, Length = bitset.len, Name = bitset.name, Show = bitset.show, Start = bitset.start };
									if (bitset.States != null)
										foreach (ERFD_Bitset_State v in bitset.States)
											xml_var_bitset.Values.Add(v.val, v.name);
									xml_var.BitSets.Add(xml_var_bitset);
									Shbl.Add(xml_var_bitset);
									sbl_count++;
								}
							}
						}
						else
							Log.Write(string.Format("ПРЕДУПРЕЖДЕНИЕ Найдены субпараметры для неизвестного параметра: {0}", erfd_var.origName));
					}
				Log.Write("Загружено субпараметров: " + sbl_count);
			}
			// This is logged only when both digital and sign files were loaded.
			Log.Write("Загружено массивов ЦТМИ: " + Arrays_List.Count);
		}

		//Читаем табло АТМИ
		if (!string.IsNullOrEmpty(file_name_atmi)) {
			using (FileStream fs = new FileStream(file_name_atmi, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
			{
				XmlSerializer formatter = new XmlSerializer(typeof(XMI_Settings));
				XMI_Settings data = (XMI_Settings)formatter.Deserialize(fs);
				// A missing parameter section is skipped, leaving the analog list empty.
				if (data.Analog_Parameters != null && data.Analog_Parameters.Parameters != null) {
					foreach (XMI_Par p in data.Analog_Parameters.Parameters) {
						// The analog ID is cast to ushort and is not taken from the shared
						// counter.
						Analog_Parameters.Add(new XMI_Param() { ID = (ushort)p.id, Coeff = p.coef, Name = p.name });
					}
				}
			}
			Log.Write("Загружено параметров АТМИ: " + Analog_Parameters.Count);
		}

		Log.Write("Шаблоны загружены");
	}

	/// <summary>
	/// Функция записывает внутренее состояние классап XML_Var в файлы шаблонов xml(с признаками и телеметрии).
	/// </summary>
	public static void Save_To_XML(string file_name_digit, string file_name_sign, List<XML_Var> Variables_List, List<XML_Array> Arrays_List)
	{
		// An empty prefix mapped to an empty namespace stops XmlSerializer from writing its
		// default xsi and xsd declarations.
		XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
		ns.Add("", "");


		//Записываем шаблонный файл телеметрии
		using (FileStream fs = new FileStream(file_name_digit, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
		{
			XmlSerializer formatter = new XmlSerializer(typeof(TFD_Telemetry_data_file));
			TFD_Telemetry_data_file data = new TFD_Telemetry_data_file() {
				Variable_Description = new TFD_Variable_Description(),
				Arrays_Description = new TFD_Arrays_Description()
			};
			// Parameters are written sorted by name, whatever order the list holds.
			data.Variable_Description.Vars = (
				from v in Variables_List
				select
					new TFD_VAR()
					{
						coefficient = v.Coeff,
						comment = v.Comment,
						name = v.Name,
						show = v.Show,
						size = v.Size,
						type = v.Type,
					}).OrderBy(v => v.name).ToArray();
			// Only words whose parameter is in the given list are kept, and an array with none
			// left is left out. Words and arrays are each sorted by Number.
			data.Arrays_Description.Arrays = (
				from a in Arrays_List
				where a.Variables_List.Any(p => Variables_List.Contains(p.Var))
				select
					new TFD_ARR()
					{
						Number = a.Number,
						Words = (
						from v in a.Variables_List
						where Variables_List.Contains(v.Var)
						select new TFD_WRD()
						{
							// These casts keep only the low byte, so values above 255 are cut
							// down.
							beg = (byte)v.Beg,
							name = v.Var.Name,
							Number = v.Number,
							qntt = (byte)v.Qntt,
							var_beg = (byte)v.Var_beg
						}).OrderBy(v => v.Number).ToArray()
					}).OrderBy(a => a.Number).ToArray();

			formatter.Serialize(fs, data, ns);
		}

		//Записываем шаблонный файл состояний (признаков)
		using (FileStream fs = new FileStream(file_name_sign, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
		{
			//Составляем внутренний список параметров
			List<ERFD_Var> erfd_var_list = new List<ERFD_Var>();

			//Просматриваем все записанные параметры и формируем массив ERFD_Var[] для записи
			foreach (XML_Var var in Variables_List.OrderBy(x => x.Name))
			{
				ERFD_Var erfd_var = null;
				// Only parameters with at least one bit or bitset not marked deleted get a sign
				// entry. Deleted entries are filtered out below.
				if (var.Bits.Count(x => !x.IsDeleted) > 0 || var.BitSets.Count(x => !x.IsDeleted) > 0)
				{
					erfd_var = new ERFD_Var()
					{
						origName = var.Name,
						type = "cmd"
					};
					erfd_var_list.Add(erfd_var);
				}

				if (var.Bits.Count(x => !x.IsDeleted) > 0)
				{
					List<ERFD_Bit> lb = new List<ERFD_Bit>(var.Bits.Count);
					foreach (XML_Var_Bit b in var.Bits.Where(x => !x.IsDeleted))
					{
						lb.Add(new ERFD_Bit()
						{
							index = b.Index,
							signalName = b.Name,
							mustBeSet = false
						});
					}
					// erfd_var is not null here, because this branch needs a live bit, which the
					// earlier condition also required.
					erfd_var.Bits = lb.OrderBy(x => x.index).ToArray();
				}
				if (var.BitSets.Count(x => !x.IsDeleted) > 0)
				{
					List<ERFD_Bitset> lbs = new List<ERFD_Bitset>(var.BitSets.Count);
					foreach (XML_Var_BitSet b in var.BitSets.Where(x => !x.IsDeleted))
					{
						ERFD_Bitset erfd_bitset = new ERFD_Bitset()
						{
							len = b.Length,
							name = b.Name,
							show = b.Show,
							start = b.Start,
						};
						if (b.Values.Count > 0)
						{
							erfd_bitset.States = b.Values.Select(kv => new ERFD_Bitset_State()
							{
								mustBeSet = false,
								name = kv.Value,
								val = kv.Key,
							}).OrderBy(x => x.val).ToArray();
						}
						lbs.Add(erfd_bitset);
					}
					// Bitsets are written in start order, and their states in value order.
					erfd_var.Bitsets = lbs.OrderBy(x => x.start).ToArray();
				}
			}


			//Сохранение в файл
			XmlSerializer formatter = new XmlSerializer(typeof(ERFD_ReportFormatDescr));
			ERFD_ReportFormatDescr data = new ERFD_ReportFormatDescr() {
				Vars = new ERFD_Vars() {
					DigitalSets = new ERFD_DigitalSet() {
						Vars = erfd_var_list.ToArray()
					}
				}
			};
			formatter.Serialize(fs, data, ns);
		}

	}

    /// <summary>
    /// Записывает заголовки используемых параметров в исходящий поток TT
    /// </summary>
    /// <param name="tt_stream">Стрим для записи</param>
    /// <param name="heads">Перечень заголовков</param>
    /// <param name="add_descr">Добавить описания параметров</param>
    public void Write_Head_Used(Stream tt_stream, IEnumerable<I_TT_Head_With_ID> heads, bool add_descr = true)
    {
        // The header is these 4 bytes, a 4-byte length, then one 53-byte record per head.
        byte[] b_head = new byte[] { 0x54, 0x4D, 0x32, 0x5F };  // TM2_
        I_TT_Head_With_ID[] head_array = heads.ToArray();

        // Example: three heads with descriptions give 4 + 53 * 4 = 216. The extra record is the
        // description head. The variable-length description records written after it are not part
        // of this count.
        uint datalen = (uint)(4 + 53 * (head_array.Length + (add_descr ? 1 : 0)));

        tt_stream.Write(b_head, 0, 4);
        tt_stream.Write(BitConverter.GetBytes(datalen), 0, 4);


        byte[] b;
        for (int i = 0; i < head_array.Length; i++)
        {
            b = head_array[i].GetData();
            tt_stream.Write(b, 0, b.Length);
        }

        if (add_descr)
        {
			// Takes an ID from the shared counter, so each call with descriptions advances it. The
			// description records point back to this ID.
			ushort descrID = XML_Var.Get_Next_ID();
			List<byte> ldescr = new List<byte>(53);
			ldescr.AddRange(BitConverter.GetBytes(descrID));
			ldescr.Add(0);          //Show
			ldescr.Add(3);          //Type
			ldescr.AddRange(BitConverter.GetBytes((double)1));
			ldescr.Add(8);          //Length
			byte[] b1 = BitConverter.GetBytes((ushort)1);
			ldescr.AddRange(b1);
			ldescr.AddRange(b1);
			ldescr.AddRange(b1);
			ldescr.AddRange(b1);
			ldescr.AddRange(b1);
			byte[] name = Encoding.ASCII.GetBytes("");
			ldescr.Add((byte)name.Length);
			ldescr.AddRange(name);
			byte[] nul = new byte[30 - name.Length - 1];
			ldescr.AddRange(nul);
			b = ldescr.ToArray();
			tt_stream.Write(b, 0, b.Length);

			//Записи с описаниями параметров
			ushort rec_len, param_id;
			ushort reserved = 0;
			byte[] descr;
			List<byte> lrec = new List<byte>();
			// Each record is rec_len, the description head ID, the parameter ID and a reserved
			// zero, each 2 bytes, followed by the text. So rec_len counts the whole record: a
			// 10-byte description gives 18.
			for (int i = 0; i < head_array.Length; i++)
			{
				descr = cp1251.GetBytes(head_array[i].Get_Description());
				param_id = head_array[i].ID;
				// The cast to ushort keeps only the low 16 bits of the length.
				rec_len = (ushort)(descr.Length + 8);
				lrec.Clear();
				lrec.AddRange(BitConverter.GetBytes(rec_len));
				lrec.AddRange(BitConverter.GetBytes(descrID));
				lrec.AddRange(BitConverter.GetBytes(param_id));
				lrec.AddRange(BitConverter.GetBytes(reserved));
				lrec.AddRange(descr);
				tt_stream.Write(lrec.ToArray(), 0, lrec.Count);
			}
		}

        tt_stream.Flush();
    }

    /// <summary>
    /// Writes one semicolon-separated line per head in Shbl, encoded as Windows-1251, overwriting
    /// the file.
    /// </summary>
    public void Write_Shbl(string file_name)
    {
        using (StreamWriter wr = new StreamWriter(file_name, false, Encoding.GetEncoding(1251)))
        {
            int i = 0;
            string name, desc;
            double coef;
            int fmt;
            foreach (I_TT_Head_With_ID dd in Shbl)
            {
                i = dd.ID;      //Индекс в массиве шаблона
                if (dd is XML_Var)
                {
                    XML_Var d = (XML_Var)dd;
                    name = d.Name;
                    desc = d.Comment;
                    coef = d.Coeff;
                    fmt = d.Get_SBL_OutFmt();
                }
                else if (dd is XML_Var_Bit)
                {
                    XML_Var_Bit d = (XML_Var_Bit)dd;
                    // Unlike XML_Var_Bit.ToString, the index here is not zero-padded: bit 3 of
                    // TEST_1 gives "TEST_1/3".
                    name = string.Format("{0}/{1}", d.Var.Name, d.Index);
                    desc = d.Name;
                    coef = 1;
                    fmt = 3;
                }
                else if (dd is XML_Var_BitSet)
                {
                    XML_Var_BitSet d = (XML_Var_BitSet)dd;
                    // Shows the inclusive bit range: start 4 and length 3 give "TEST_1/4-6".
                    name = string.Format("{0}/{1}-{2}", d.Var.Name, d.Start, d.Start + d.Length - 1);
                    desc = d.Name;
                    coef = 1;
                    fmt = 3;
                }
                else
                    throw new Exception("Неизвестный тип в шаблоне");

                // Line format is ID;"name";"description";format code;coefficient. The coefficient
                // is formatted with the current culture.
                wr.WriteLine("{0};\"{1}\";\"{2}\";{3};{4}", i, name, desc, fmt, coef);
            }

            wr.Flush();
        }
    }


}
