/*
 * Converts a file of fixed 160-byte frames into scaled analog parameter values. Convert reads
 * whole frames, wraps each in ATMI_Kadr and hands it to ParseKadr. ParseKadr matches the frame's
 * parameters by position to the template's analog parameter list, writes records to the tt, bin
 * and CSV outputs, and adds each parameter to the shared used set. After all frames, Convert
 * rebuilds the tt file through a temporary copy so its data is prefixed with a header of only the
 * used parameters, and writes a template file beside the bin output.
 */
using System;
using cs_converter;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Linq.Expressions;

public class K_051m_ATMI : Converter_Base
{
    /// <summary>
    /// Name of the file the template is built from; the tfd and erfd names passed to the base are
    /// null.
    /// </summary>
    protected string _xmi_file_name;

    public K_051m_ATMI(string src_file_name, string tt_file_name, string xmi_file_name)
        : base(src_file_name, null, null, tt_file_name, false, true)
    {

        _xmi_file_name = xmi_file_name;
    }

    public override void Convert(bool write_subparams_to_tt, bool write_csv_file, bool write_arrays_file, bool check_time_overflows, bool write_bin_file = true, bool only_bin_file = false)
    {
        _decoded_kadrs = 0;
        _write_bin_file = write_bin_file;
        Template_XML template;
        try
        {
            template = new Template_XML(null, null, _xmi_file_name);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        using (FileStream src = new FileStream(_src_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            {
                // No tt stream is opened when _only_bin_file is set; each later use of the tt
                // stream checks the same flag.
                FileStream tt_stream = null;
                if (!_only_bin_file)
                {
                    tt_stream = new FileStream(_tt_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                }
                FileStream bin_stream = null;
                if (_write_bin_file)
                {
                    bin_stream = new FileStream(_bin_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                }
                StreamWriter tt_stream_csv = null;
                if (write_csv_file)
                {
                    tt_stream_csv = new StreamWriter(_csv_file_name, false, Text_Files_Encoding);
                    tt_stream_csv.WriteLine("\"Время\";\"Время такт\";\"Название\";\"Значение\";\"Значение (исходное)\";\"Масштаб\"");
                }
                StreamWriter arrays_stream = null;
                if (write_arrays_file)
                {
                    arrays_stream = new StreamWriter(_arrays_txt_file_name, false, Text_Files_Encoding);
                }

                Log.Write("Начало обработки");
                int cnt_kadrs = 0;
                // Frame length in bytes; a read shorter than this ends the loop.
                int ATMI_Size = 160;
                byte[] kadr_data = new byte[ATMI_Size];
                long l = src.Length;
                while (src.Position < l)
                {
                    // A short final block is not a frame.
                    if (src.Read(kadr_data, 0, ATMI_Size) < ATMI_Size)
                        break;
                    ATMI_Kadr kadr = new ATMI_Kadr(kadr_data);
                    cnt_kadrs++;
                    ParseKadr(template, tt_stream, bin_stream, tt_stream_csv, write_csv_file, kadr);
                    if (write_arrays_file)
                    {
                        StringBuilder sb2 = new StringBuilder();
                        for (int ii = 0; ii < kadr.Params.Length; ii++)
                        {
                            sb2.AppendFormat(" {0,2}:{1:X08}", ii, kadr.Params[ii]);
                        }
                        // One line per frame: time, Takt, frame type, parameter count and every
                        // raw parameter in hex.
                        arrays_stream.Write("{0:G} ({1,8:f2}) Type:{2} Cnt:{3,2} СД:{4}\n",
                            kadr.Time(), kadr.Takt, kadr.ATMI_Type, kadr.Param_Count, sb2.ToString()
                            );
                    }
                }
                Log.Write("Всего просмотрено кадров: " + cnt_kadrs);
                Log.Write("Всего разобрано кадров: " + _decoded_kadrs);
                Log.Write("Всего найдено параметров и субпараметров: " + _used_heads.Count);

                if (write_csv_file)
                {
                    tt_stream_csv.Flush();
                    tt_stream_csv.Close();
                }
                if (write_arrays_file)
                {
                    arrays_stream.Flush();
                    arrays_stream.Close();
                }
                // The header lists only parameters seen in the frames, so it is known only now. It
                // is written to tmp.tt in the application directory, the data written so far is
                // copied after it, and tmp.tt then replaces the tt file.
                if (!_only_bin_file)
                {
                    tt_stream.Flush();
                    string tmp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp.tt");
                    using (FileStream tmp_stream = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        template.Write_Head_Used(tmp_stream, _used_heads, false);
                        tmp_stream.Flush();
                        tt_stream.Position = 0;
                        tt_stream.CopyTo(tmp_stream);
                        tmp_stream.Flush();
                        tt_stream.Close();
                        tmp_stream.Flush();
                        tmp_stream.Close();
                        File.Delete(_tt_file_name);
                        File.Move(tmp, _tt_file_name);
                    }
                }
                if (_write_bin_file)
                {
                    bin_stream.Flush();
                    bin_stream.Close();
                    // The bin file's template goes beside it with the .shbl suffix.
                    template.Write_Shbl(_bin_file_name + ".shbl");
                }
            }
        }
    }

    /// <summary>
    /// Frames of type 1 produce nothing and are not counted as decoded. Parameter ip maps to
    /// Analog_Parameters[ip]; frame parameters beyond the template list are dropped.
    /// </summary>
    private void ParseKadr(Template_XML template, Stream tt_stream, Stream bin_stream, TextWriter tt_csv, bool write_csv_file, ATMI_Kadr kadr)
    {
        if (kadr.ATMI_Type == 1)
        {
            return;
        }

        int analog_params_count = template.Analog_Parameters.Count;
        int kadr_param_count = kadr.Param_Count;
        List<Data> data = new List<Data>();
        List<string> data_str = new List<string>();
        _decoded_kadrs++;
        for (int ip = 0; ip < kadr_param_count; ip++)
        {
            if (ip >= analog_params_count)
            {
                break;
            }
            XMI_Param template_param = template.Analog_Parameters[ip];
            if (!_used_heads.Contains(template_param))
            {
                _used_heads.Add(template_param);
            }
            int param_value = kadr.Params[ip];
            // The raw value is scaled by 0.0001 and then by the parameter's coefficient: raw 12345
            // with coefficient 2 gives 2.469.
            double param_value_d = param_value * 0.0001;
            double param_value_res = param_value_d * template_param.Coeff;
            Data d = new Data();
            d.ID = template_param.ID;
            int s = template_param.TT_Size / 8;
            d.size = (ushort)(s + 8);
            // Payload is the 8-byte double from BitConverter, while the record size is taken from
            // TT_Size/8 plus 8.
            d.data = BitConverter.GetBytes(param_value_res);
            d.value = param_value_d * template_param.Coeff;
            data.Add(d);
            if (write_csv_file)
            {
                data_str.Add(
                    String.Format("\"{0}\";\"{1}\";\"0x{2:X8}\";{3}",
                        template_param.Name, d.value, param_value, template_param.Coeff));
            }
        }
        for (int il = 0; il < data.Count; il++)
        {
            // Every record of the frame gets the frame time in seconds, as a float.
            data[il].time = (float)kadr.Time().TotalSeconds;
            if (!_only_bin_file)
            {
                byte[] dd = data[il].Get_Data();
                tt_stream.Write(dd, 0, dd.Length);
            }
            if (_write_bin_file)
            {
                byte[] ddd = data[il].Get_Bin_Data();
                bin_stream.Write(ddd, 0, ddd.Length);
            }
        }
        for (int ic = 0; ic < data_str.Count; ic++)
        {
            // CSV rows start with the frame time in general format and the Takt value.
            tt_csv.WriteLine("\"{0:G}\";{1} ;{2}", kadr.Time(), kadr.Takt, data_str[ic]);
        }
    }

}
