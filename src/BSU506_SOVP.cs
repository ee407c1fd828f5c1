/*
 * Converts a raw recording of 82-byte frames into a TT file, a sign file of value changes, and
 * optional CSV, arrays, log and binary outputs. Only abonent 25 frames of format 1 at subaddresses
 * 9, 10 and 11 are decoded. Convert skips the file head, reads frames in order and passes each to
 * Parse_Kadr_MKO. Parse_Kadr_MKO finds the template array by the first data word, extracts every
 * variable and subparameter, and writes their records. Decoded items gather in _used_heads and
 * keep their last value in Prev_Value across frames. After the loop, the TT file is rebuilt with a
 * header listing just those items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;

public class BSU506_SOVP : Converter_Base_MKO
{
	public BSU506_SOVP(string src_file_name, string tfd_file_name, string erfd_file_name, string tt_file_name, bool is_amk_tmi = false, bool ignore_ks_errors = false, bool slice_tt = false, bool tt_with_comments = true) :
		base(src_file_name, tfd_file_name, erfd_file_name, tt_file_name, is_amk_tmi, ignore_ks_errors, slice_tt, tt_with_comments)
	{
	}

	/// <summary>
	/// Counts set bits by testing all 16 positions; for example, 0x00F1 gives 5 and 0xFFFF gives
	/// 16.
	/// </summary>
	static int GetBitsCount(ushort w)
	{
		int bc = 0;
		for (int bi = 0; bi < 16; bi++)
			bc += (int)((w >> bi) & 1);
		return bc;
	}

	/// <summary>
	/// Runs its own fixed abonent 25 flow. Records reach the TT stream during the loop, and the
	/// header is added only afterwards, so it can list exactly the items met in the data.
	/// </summary>
	public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
	{
		_decoded_kadrs = 0;
		_write_bin_file = write_bin_file;
		_only_bin_file = only_bin_file;

		Template_XML t;
		try
		{
			t = new Template_XML(_tfd_file_name, _erfd_file_name, null);
		}
		catch (Exception ex)
		{
			Log.Write("Ошибка при загрузке шаблонов");
			throw ex;
		}

		TT tt_file = new TT(_tt_file_name);

		byte[] buffer = new byte[82];

		using (FileStream src_stream = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
		using (FileStream tt_stream = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
		{
			FileStream bin_stream = null;
			if (_write_bin_file)
				bin_stream = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

			// This file sits beside the TT file, so out/run.tt gives out/run.nedorabotki.txt. It
			// is closed by hand after the sign writer's block ends.
			StreamWriter nedorabotki_file = new StreamWriter(Path.Combine(Path.GetDirectoryName(_tt_file_name), Path.GetFileNameWithoutExtension(_tt_file_name) + ".nedorabotki.txt"), false, Text_Files_Encoding);

			// These are running maxima for that file. oc and oct hold the highest set-bit total
			// over words 4 to 14 and its frame time; ic and ict hold the same for word 15.
			int ic = 0, oc = 0;
			TimeSpan ict = new TimeSpan(), oct = new TimeSpan();

			using (StreamWriter sign_writer = new StreamWriter(_sign_txt_file_name, false, Text_Files_Encoding))
			{
				// Stays null without write_csv_file. Parse_Kadr_MKO writes to it only when rows
				// were queued, and queuing needs the same flag.
				StreamWriter tt_csv = null;
				if (write_csv_file)
				{
					tt_csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
					tt_csv.WriteLine("\"Время\";\"Время сек.\";\"Название\";\"Значение\";\"Значение (исходное)\";\"Слово массива\";\"Комментарий\";\"Масштаб\"");
				}

				StreamWriter tt_main_arrays_writer = null;
				StreamWriter log_stream = null;
				if (write_arrays_file)
				{
					tt_main_arrays_writer = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
					log_stream = new StreamWriter(_log_file_name, false, Text_Files_Encoding);
				}

				Log.Write("Начало обработки");

				int cnt = 0;

				// Skips a 4096-byte head and two 660-byte blocks, 5416 bytes in all, so reading
				// starts at the first 82-byte frame.
				byte[] head_buffer = new byte[4096];
				byte[] body_buffer = new byte[660];
				src_stream.Read(head_buffer, 0, head_buffer.Length);
				src_stream.Read(body_buffer, 0, body_buffer.Length);
				src_stream.Read(body_buffer, 0, body_buffer.Length);
				// If the remaining length is not a multiple of 82, the short last record is not
				// decoded.
				while (src_stream.Position < src_stream.Length)
				{
					if (src_stream.Read(buffer, 0, buffer.Length) < buffer.Length)
						break;
					cnt++;
					var kadr = new Storage_Kadr(buffer);
					// In AMK mode, the first frame's seconds become the base passed to
					// UpdateForAMK for every frame, since cnt is 1 only for that frame.
					if (_is_amk_tmi)
					{
						if (cnt == 1)
							_amk_sec_0 = kadr.MessTime_Sec;
						kadr.UpdateForAMK(_amk_sec_0);
					}
					Parse_Kadr_MKO(t, tt_stream, bin_stream, tt_csv, write_csv_file, sign_writer, kadr, write_subparams_to_tt, check_time_overflows);

					var sb = new StringBuilder();
					// Lists each buffer word as its index and hex value; for example, word 0
					// holding 0xA109 gives '  0:A109'. The same string feeds the arrays, log and
					// nedorabotki dumps.
					for (int i = 0; i < kadr.DozuBuff.Length; i++)
						sb.AppendFormat(" {0,2}:{1:X04}", i, kadr.DozuBuff[i]);
					string dozu_str = sb.ToString();

					if (write_arrays_file)
						tt_main_arrays_writer.Write("{0:G} ({1,8:f2}) {2:X4} {3} {4} СД:{5}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, kadr.StatusWord, kadr.StatusWord_Str, kadr.KS, dozu_str);

					// These diagnostics run on every abonent 25 frame, including frames
					// Parse_Kadr_MKO skipped because the template lacks their array number.
					if (kadr.Abonent == 25)
					{
						//0	0x19C5 (41925) ПТ700 Сбойная информация. Массив 641 Формат 1 Подадрес 9
						//0	0x7F9F (32671) ПТ700 Сбойная информация. Массив 631 Формат 1 Подадрес 10
						//0	0xBF81 (49025) ПТ700 Сбойная информация. Массив 640 Формат 1 Подадрес 11
						var is_sovp09 = kadr.MKO_Format == 1 && kadr.Podadres == 9;
						var is_sovp10 = kadr.MKO_Format == 1 && kadr.Podadres == 10;
						var is_sovp11 = kadr.MKO_Format == 1 && kadr.Podadres == 11;
						if (write_arrays_file)
							if (is_sovp09 || is_sovp10 || is_sovp11)
							{
								string type = "Неизвестный";
								if (is_sovp09) type = "sovp09";
								else if (is_sovp10) type = "sovp10";
								else if (is_sovp11) type = "sovp11";

								log_stream.Write("{0:G} ({1,8:f2}) {2:X4} {3} {4} {5} СД:{6}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, kadr.StatusWord, kadr.StatusWord_Str, kadr.KS, type, dozu_str);
							}

						// The tallies cover only sovp09 frames whose first word is 0xA109 and
						// sovp10 frames whose first word is 0xA309; sovp11 frames never enter
						// them.
						if (is_sovp09 || is_sovp10)
						{
							var data = kadr.GetData();
							if ((is_sovp09 && data[0] == 0xA109) || (is_sovp10 && data[0] == 0xA309))
							{
								var cg = data[3];
								int pvv_bc = 0;
								// Needs at least 16 data words. The strict greater-than keeps the
								// time of the first frame that reaches a maximum, so a later tie
								// leaves the earlier time in place.
								for (int i = 4; i < 15; i++)
									pvv_bc += GetBitsCount(data[i]);
								if (pvv_bc > oc)
								{
									oc = pvv_bc;
									oct = kadr.KadrTime;
								}
								int cpr_bc = GetBitsCount(data[15]);
								if (cpr_bc > ic)
								{
									ic = cpr_bc;
									ict = kadr.KadrTime;
								}
								nedorabotki_file.Write("{0:G} ({1,8:f2}) CG:{2} PVV:{3} CP:{4} СД:{5}\n", kadr.KadrTime, kadr.KadrTime.TotalSeconds, cg, pvv_bc, cpr_bc, dozu_str);
							}
						}
					}
				}

				Log.Write("Всего просмотрено кадров: " + cnt);
				Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
				Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

				Log.Write("Нештатные прерывания:");
				Log.Write("Макс. нештатных прерываний в ПВВ: " + oc + " в " + oct.ToString("G"));
				Log.Write("Макс. нештатных прерываний в ЦПр: " + ic + " в " + ict.ToString("G"));
				nedorabotki_file.Write("Макс. нештатных прерываний в ПВВ: {0} в {1:G} ({2,8:f2})\n", oc, oct, oct.TotalSeconds);
				nedorabotki_file.Write("Макс. нештатных прерываний в ЦПр: {0} в {1:G} ({2,8:f2})\n", ic, ict, ict.TotalSeconds);

				if (write_csv_file)
				{
					tt_csv.Flush();
					tt_csv.Close();
				}
				if (write_arrays_file)
				{
					tt_main_arrays_writer.Flush();
					tt_main_arrays_writer.Close();
					log_stream.Flush();
					log_stream.Close();
				}

				// With only_bin_file, the TT file keeps its bare records without a header, and the
				// sign writer is closed by its using block instead.
				tt_stream.Flush();

				if (_only_bin_file == false)
				{
					tt_stream.Flush();
					sign_writer.Flush();
					sign_writer.Close();

					long slice_size = 262144000; // 250 MB

					if ((_slice_tt == false) || (tt_stream.Length <= slice_size))
					{
						// The header goes first into tmp.tt in the program's base directory, then
						// every record is copied from position 0. tt_stream is closed before
						// File.Delete, so the original file is no longer held open when the temp
						// file takes its name.
						string temp_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp.tt");
						using (FileStream _tt_stream = new FileStream(temp_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
						{
							t.Write_Head_Used(_tt_stream, _used_heads, _tt_with_comments);
							_tt_stream.Flush();
							tt_stream.Position = 0;
							tt_stream.CopyTo(_tt_stream);
							_tt_stream.Flush();
							tt_stream.Close();
							_tt_stream.Flush();
							_tt_stream.Close();
							File.Delete(_tt_file_name);
							File.Move(temp_file_name, _tt_file_name);
						}
					}
					else //Слишком большой размер, делим файл TT на части
					{
						// Parts are counted from the record bytes alone. For example, 600,000,000
						// bytes gives ceil(2.29) = 3 parts, named name_1.tt to name_3.tt, and the
						// original TT file is deleted afterwards.
						int cnt_tt_out_files = (int)Math.Ceiling(tt_stream.Length / (slice_size * 1.0)); //Количество итоговых файлов
						tt_stream.Position = 0;
						string output_directory = Path.GetDirectoryName(_tt_file_name);
						string output_file_name_without_ext = Path.GetFileNameWithoutExtension(_tt_file_name);
						for (int cnt_tt_out_files_n = 0; cnt_tt_out_files_n < cnt_tt_out_files; cnt_tt_out_files_n++)
						{
							string temp_file_name = Path.Combine(output_directory, output_file_name_without_ext + "_" + (cnt_tt_out_files_n + 1) + ".tt");
							using (FileStream _tt_stream = new FileStream(temp_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
							{
								t.Write_Head_Used(_tt_stream, _used_heads, _tt_with_comments);
								long size = 0;
								long read_length;
								// Each part starts with its own header, then records are copied
								// until CopyTTRec returns 0 or the copied total passes slice_size.
								// The size test comes after the copy, so a part can exceed
								// slice_size by its last record.
								do //Читаем кусок TT файла
								{
									read_length = CopyTTRec(tt_stream, _tt_stream);
									size += read_length;
								} while (read_length != 0 && size <= slice_size);
								_tt_stream.Flush();
								_tt_stream.Close();
							}
						}
						tt_stream.Close();

						File.Delete(_tt_file_name);
					}
				}//if _only_bin_file

				// The template file is named by appending .shbl to the binary file name.
				if (_write_bin_file)
				{
					bin_stream.Flush();
					bin_stream.Close();
					t.Write_Shbl(_bin_file_name + ".shbl");
				}
			}//using sign_writer
			nedorabotki_file.Flush();
			nedorabotki_file.Close();
		}//using src_stream, tt_stream
	}

	/// <summary>
	/// Decodes one frame. Frames other than abonent 25, format 1, subaddress 9 to 11 are dropped.
	/// For the rest, each word's variable references are read, and their records, CSV rows and
	/// change lines are queued, then written with the frame time.
	/// </summary>
	private void Parse_Kadr_MKO(Template_XML template, Stream tt_stream, Stream bin_stream, TextWriter tt_csv, bool write_csv_file, TextWriter sign_writer, Storage_Kadr kadr, bool write_subparams_to_tt, bool check_time_overflows)
	{
		//Проверка и если что выход
		if (kadr.MKO_Format == 10)
			return;
		if (kadr.Abonent != 25)
			return;
		bool is_sovp09 = kadr.MKO_Format == 1 && kadr.Podadres == 9;
		bool is_sovp10 = kadr.MKO_Format == 1 && kadr.Podadres == 10;
		bool is_sovp11 = kadr.MKO_Format == 1 && kadr.Podadres == 11;
		if (!is_sovp09 && !is_sovp10 && !is_sovp11)
			return;

		var data = kadr.GetData();
		// The first data word selects the template array. Unknown numbers are noted once each in
		// _not_founded_in_shablon_arrays and the frame is left undecoded, so _decoded_kadrs counts
		// only matched frames.
		int array_number = data[0];

		XML_Array array;
		if (!template.Arrays_Dictionary_Number.TryGetValue(array_number, out array))
		{
			if (!_not_founded_in_shablon_arrays.Contains(array_number))
				_not_founded_in_shablon_arrays.Add(array_number);

			return;
		}
		else
			_decoded_kadrs++;

		List<Data> _bin_data = new List<Data>();
		List<string> _csv_data = new List<string>();
		List<string> _sign_txt_data = new List<string>();

		// Holds the variable already merged from the next word, so its reference there is passed
		// over once. Only one such variable is remembered at a time, and it is cleared when
		// skipped.
		XML_Var skip_var = null;
		for (int i = 0; i < data.Length; i++)
		{
			var _vars = array[i];
			foreach (var var_ref in _vars)
			{
				var var = var_ref.Var;

				//Отслеживаем список часто используемых параметров
				if (!_used_heads.Contains(var))
					_used_heads.Add(var);

				// This check runs after the _used_heads update, so a skipped reference still keeps
				// the variable in the header list.
				if (var == skip_var)
				{
					skip_var = null;
					continue;
				}

				// mask0 - 1 keeps the low Qntt bits after shifting by Beg, and Var_beg places them
				// within the variable. For example, Beg 4, Qntt 8, Var_beg 0 on word 0x1234 gives
				// 0x23. If the next word holds the rest with Beg 0, Qntt 4, Var_beg 8 and value
				// 0x0005, the merged value is 0x523.
				uint mask0 = (uint)Math.Pow(2, var_ref.Qntt);
				uint value0 = (((uint)data[i] >> var_ref.Beg) & (mask0 - 1)) << var_ref.Var_beg;
				var array_word_next = array[i + 1];
				foreach (var _array_word_next in array_word_next)
				{
					// If the same variable continues into the next word, its bits are merged in
					// here and its reference in the next word is skipped.
					if (var == _array_word_next.Var)
					{
						uint mask1 = (uint)Math.Pow(2, _array_word_next.Qntt);
						value0 |= (((uint)data[i + 1] >> _array_word_next.Beg) & (mask1 - 1)) << _array_word_next.Var_beg;
						skip_var = var;
					}
				}

				Data bin = new Data();
				bin.ID = var.ID;
				// The payload is Size/8 bytes, low byte first, and the size field adds 8 to that.
				// A 16-bit variable holding 0x0523 gives bytes 0x23, 0x05 and size 10.
				var bytes_size = var.Size / 8;
				bin.size = (ushort)(bytes_size + 8);
				bin.data = new byte[bytes_size];
				for (int ibin = 0; ibin < bytes_size; ibin++)
					bin.data[ibin] = (byte)((value0 >> (ibin * 8)) & 0xFF);
				bin.value = Bin_Value(value0, var) * var.Coeff;
				_bin_data.Add(bin);

				// _csv_data fills only under write_csv_file, so with the flag off the later CSV
				// loop writes nothing and never touches the null writer.
				if (write_csv_file)
					_csv_data.Add(string.Format("\"{0}\";\"{1}\";\"0x{2:X4}\";\"0x{3:X8}\";\"{4}\";{5}", var.Name, Format_Value(value0, var), value0, data[i], var.Comment, var.Coeff));

				// A change line appears for the first non-zero value and then whenever the value
				// differs from the last one. Prev_Value lives on the template variable, so it
				// spans frames: values 0, 0, 5, 5, 3 report only 5 and 3.
				if ((var.Prev_Value.HasValue == false) && (value0 == 0))
				{
					//Пропускаем
				}
				else if ((var.Prev_Value.HasValue == false) || ((var.Prev_Value.HasValue == true) && (var.Prev_Value != value0)))
					_sign_txt_data.Add(string.Format("{0} = {1} - (0x{2:X4}) {3}", var.Name, Format_Value(value0, var), value0, var.Comment));

				var.Prev_Value = value0;

				//Субпараметры
				if ((var.Bits.Count > 0) || (var.BitSets.Count > 0))
				{
					foreach (var bit in var.Bits)
					{
						// For value0 0x523 and index 8, this gives 1. TT records and _used_heads
						// entries need write_subparams_to_tt, while CSV and change lines are
						// written either way.
						uint value = (value0 >> bit.Index) & 1;
						if (write_subparams_to_tt)
						{
							if (!_used_heads.Contains(bit))
								_used_heads.Add(bit);

							Data _bin = new Data();
							_bin.ID = bit.ID;
							var bytes_size_ = 1;
							_bin.size = (ushort)(bytes_size_ + 8);
							_bin.data = new byte[bytes_size_];
							for (int ibin = 0; ibin < bytes_size_; ibin++)
								_bin.data[ibin] = (byte)((value >> (ibin * 8)) & 0xFF);
							// A bit subparameter always gets a single byte holding 0 or 1.
							_bin.value = value;
							_bin_data.Add(_bin);
						}

						if (write_csv_file)
							_csv_data.Add(string.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", bit.Name, value, "", "", "", ""));

						// Запись в файл признаков
						if ((bit.Prev_Value.HasValue == false) && (value == 0))
						{
							//Пропускаем
						}
						else if ((bit.Prev_Value.HasValue == false) || ((bit.Prev_Value.HasValue == true) && (bit.Prev_Value != value)))
							_sign_txt_data.Add(string.Format("{0}/{1} = {2} - (0x{3:X4}) {4}", bit.Var.Name, bit.Index, value, value0, bit.Name));

						bit.Prev_Value = value;
					}
					foreach (var bit_set in var.BitSets)
					{
						// Takes Length bits starting at Start; Start 4 and Length 3 on 0x523 gives
						// 0x52 & 7 = 2. The record holds ceil(Length/8) bytes, so 3 bits take 1
						// byte and 9 bits take 2.
						uint mask = (uint)Math.Pow(2, bit_set.Length);
						uint value = (value0 >> bit_set.Start) & (mask - 1);
						if (write_subparams_to_tt)
						{
							if (!_used_heads.Contains(bit_set))
								_used_heads.Add(bit_set);

							Data _bin = new Data();
							_bin.ID = bit_set.ID;
							var bytes_size_ = (int)Math.Ceiling(bit_set.Length / 8.0);
							_bin.size = (ushort)(bytes_size_ + 8);
							_bin.data = new byte[bytes_size_];
							for (int ibin = 0; ibin < bytes_size_; ibin++)
								_bin.data[ibin] = (byte)((value >> (ibin * 8)) & 0xFF);
							_bin.value = value;
							_bin_data.Add(_bin);
						}

						string value_str;
						// An empty Values table, or a value without an entry, gives empty text.
						if (bit_set.Values.Count > 0)
						{
							if (bit_set.Values.ContainsKey((int)value))
								value_str = bit_set.Values[(int)value];
							else
								value_str = String.Empty;
						}
						else
							value_str = String.Empty;

						if (write_csv_file)
							_csv_data.Add(string.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";{5}", bit_set.Name, value, "", "", value_str, ""));

						// Запись в файл признаков
						if ((bit_set.Prev_Value.HasValue == false) && (value == 0))
						{
							//Пропускаем
						}
						else if ((bit_set.Prev_Value.HasValue == false) || ((bit_set.Prev_Value.HasValue == true) && (bit_set.Prev_Value != value)))
							_sign_txt_data.Add(string.Format("{0}/{1}-{2} = {3} - (0x{4:X4}) {5} - {6}", bit_set.Var.Name, bit_set.Start, bit_set.Start + bit_set.Length - 1, value, value0, bit_set.Name, value_str));

						bit_set.Prev_Value = value;
					}
				}//if
			}//foreach _var_ref
		}//for i


		// Every record of the frame gets the frame time in seconds as a float. Records are written
		// in queue order: each variable, then its bits, then its bit sets.
		float time = (float)kadr.KadrTime.TotalSeconds;
		for (int i = 0; i < _bin_data.Count; i++)
		{
			_bin_data[i].time = time;

			var bin = _bin_data[i].Get_Data();
			tt_stream.Write(bin, 0, bin.Length);
			if (_write_bin_file)
			{
				var bin_raw = _bin_data[i].Get_Bin_Data();
				bin_stream.Write(bin_raw, 0, bin_raw.Length);
			}
		}

		//Формирование файла дампа csv
		for (int i = 0; i < _csv_data.Count; i++)
			tt_csv.WriteLine("\"{0:G}\";\"{1}\";{2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, _csv_data[i]);

		//Формирование txt файла с значениями параметров
		for (int i = 0; i < _sign_txt_data.Count; i++)
			sign_writer.WriteLine("{0:G} ({1,-8:f2}) | {2}", kadr.KadrTime, kadr.KadrTime.TotalSeconds, _sign_txt_data[i]);
	}
}
