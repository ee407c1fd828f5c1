/*
 * Loads a parameter template from a CSV or INI file into two views: a flat list of records
 * numbered from 1, and a four-level tree keyed by array type, subtype, array number and word
 * offset. The ShablonMain constructor parses each row or section into one shared SBL_Record and
 * turns text codes into numbers. It then passes the same values to Flat and to ShablonTree.Ins,
 * which walks TMasTypes, TMasSubTypes and TMasNums down to a TParam leaf, creating any node that
 * does not yet match. Both views carry the same flat number. Every tree level is sorted by its key
 * only after all input is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
namespace worker2
{
    // Класс для чтения шаблонов
    public class ShablonMain
    {

        /// <summary>
        /// Colour text for the current CSV row. It is reset to "-1" before each row and parsed with
        /// Int64.Parse, so a non-numeric value in column 12 makes that row fail.
        /// </summary>
        String Color = "-1";
        /// <summary>
        /// One record reused for every row or section. A field that a row does not assign keeps the
        /// previous row's value; for example, a CSV location with none of the known markers leaves
        /// mas_type and mas_subtype as the last row set them.
        /// </summary>
        SBL_Record rec = new SBL_Record();
        /// <summary>
        /// Tree view. The constructor assigns a new instance again at its start, fills it through
        /// Ins and sorts all its levels at the end.
        /// </summary>
        public ShablonTree Tree = new ShablonTree();
        /// <summary>
        /// Flat view: one FlatRecord per stored parameter, in input order, numbered from 1.
        /// </summary>
        public ShablonFlat Flat = new ShablonFlat();
        /// <summary>
        /// Set only in INI mode, when a stored section has array type 4. It stays false after a CSV
        /// file is loaded.
        /// </summary>
        public bool HaveUtilRec;
        /// <summary>
        /// Raw CSV column texts. They are fields, not locals, so a row with fewer than thirteen
        /// columns reuses the previous row's text for the missing ones.
        /// </summary>
        private String Name2;
        private String Location;
        private String Type;
        private String OutFmt;
        private String Scale;
        private String AddValue;
        private String Mask;
        private String Shift;
        private String ShortName;

        /// <summary>
        /// Utility parameters, assigned only in INI mode from sections of array type 4 and chosen
        /// by mas_subtype, which equals the array number there: 11 gives RMPD_Util, 1 MPD_Util, 2
        /// to 9 RS0_Util to RS7_Util, and 10 PM_Util. A later section with the same number replaces
        /// the earlier one, and a field never matched stays null.
        /// </summary>
        public TParam RMPD_Util;
        public TParam MPD_Util;
        
        public TParam RS0_Util;
        public TParam RS1_Util;
        public TParam RS2_Util;
        public TParam RS3_Util;
        public TParam RS4_Util;
        public TParam RS5_Util;
        public TParam RS6_Util;
        public TParam RS7_Util;
        
        public TParam PM_Util;

        // Конструктор
        public unsafe ShablonMain(string SBLFileName, SHABLON_MODE mode)
        {
 
            // Fresh containers, so the result depends only on the file just read. Nodes are
            // appended in first-seen order and sorted once loading ends.
            Tree = new ShablonTree();
            Flat = new ShablonFlat();

            // Тип SHABLON_MODE.CSV
            if (mode == SHABLON_MODE.CSV)
            {
                // Flat number for the next stored row. It grows only after a row is stored, so
                // rows that fail leave no gap in the numbering.
                int FlatNumber = 1;
                // The using block closes the reader even if ReadRow throws; errors while
                // converting a row are caught inside the loop.
                using (CsvFileReader reader = new CsvFileReader(SBLFileName))
                {
                    // One CsvRow object is refilled by every ReadRow call, and reading stops when
                    // ReadRow returns false.
                    CsvRow row = new CsvRow();
                    while (reader.ReadRow(row))
                    {
                        // Reset on every row, so only a row that reaches column 12 gets its own
                        // colour; all other rows get -1.
                        this.Color = "-1";
                        // Columns map by index: 0 Name2, 1 location, 2 comment, 3 name, 4 type, 5
                        // output format, 6 scale, 7 add value, 8 subsystem, 9 mask, 10 shift, 11
                        // short name, 12 colour. Any column past 12 is ignored.
                        for (int i = 0; i < row.Count; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    this.Name2 = row[i];
                                    break;
                                case 1:
                                    this.Location = row[i];
                                    break;
                                case 2:
                                    this.rec.par_comment = row[i];
                                    break;
                                case 3:
                                    this.rec.par_name = row[i];
                                    break;
                                case 4:
                                    this.Type = row[i];
                                    break;
                                case 5:
                                    this.OutFmt = row[i];
                                    break;
                                case 6:
                                    this.Scale = row[i];
                                    break;
                                case 7:
                                    this.AddValue = row[i];
                                    break;
                                case 8:
                                    this.rec.par_subsys = row[i];
                                    break;
                                case 9:
                                    this.Mask = row[i];
                                    break;
                                case 10:
                                    this.Shift = row[i];
                                    break;
                                case 11:
                                    this.ShortName = row[i];
                                    break;
                                case 12:
                                    this.Color = row[i];
                                    break;
                            }
                        }

                        // Everything up to the store is in one try, so any conversion failure
                        // skips the whole row. The row then reaches neither Flat nor Tree, and
                        // FlatNumber is not advanced.
                        try
                        {
                            // Location stays null until some row has a second column. Until then,
                            // array type, subtype, number and shift keep their earlier values.
                            if (Location != null)
                            {
                                // Upper-casing lets the markers below match in any case. The
                                // groups are tested in a fixed order and the first match wins, so
                                // a text holding both ПРИЗН and РАЗ becomes type 1.
                                string s = Location.ToUpper();
                                // The location holds "№" followed by the record number; without
                                // it the number is 0.
                                rec.mas_num = GetNumber("№", s);
                                // Type 1 resets subtype and array shift to 0, and reads the shift
                                // only when the СМЕЩЕНИЕ: marker is present.
                                if (s.IndexOf("ПРИЗН") != -1)
                                {
                                    rec.mas_type = 1;
                                    rec.mas_subtype = 0;
                                    rec.mas_shift = 0;
                                    if (s.IndexOf("СМЕЩЕНИЕ:") != -1)
                                        rec.mas_shift = GetNumber("СМЕЩЕНИЕ:", s);
                                }
                                else
                                    if (s.IndexOf("РАЗ") != -1)
                                    {
                                        // Type 2 starts at subtype 1, and later tests override
                                        // earlier ones: СПЕЦ gives 0, БЦВС gives 1 (2 with ДОП),
                                        // НП 3, БУК 5, ИССЛЕД 7. For example, "РАЗ НП БУК" ends at
                                        // 5 because БУК is tested after НП. Without СМЕЩЕНИЕ: the
                                        // array shift is not reset here and keeps the previous
                                        // row's value.
                                        rec.mas_type = 2;
                                        rec.mas_subtype = 1;
                                        if (s.IndexOf("СПЕЦ") != -1)
                                            rec.mas_subtype = 0;
                                        if (s.IndexOf("БЦВС") != -1)
                                        {
                                            rec.mas_subtype = 1;
                                            if (s.IndexOf("ДОП") != -1)
                                                rec.mas_subtype = 2;
                                        }
                                        if (s.IndexOf("НП") != -1)
                                            rec.mas_subtype = 3;
                                        if (s.IndexOf("БУК") != -1)
                                            rec.mas_subtype = 5;
                                        if (s.IndexOf("ИССЛЕД") != -1)
                                            rec.mas_subtype = 7;

                                        if (s.IndexOf("СМЕЩЕНИЕ:") != -1)
                                            rec.mas_shift = GetNumber("СМЕЩЕНИЕ:", s);

                                    }
                                    else
                                        if (s.IndexOf("ПЕРЕМ") != -1)
                                        {
                                            // Type 3 always has subtype 0. As with type 2, its
                                            // shift changes only when the marker is present.
                                            rec.mas_type = 3;
                                            rec.mas_subtype = 0;
                                            if (s.IndexOf("СМЕЩЕНИЕ:") != -1)
                                                rec.mas_shift = GetNumber("СМЕЩЕНИЕ:", s);

                                        }
                                        else
                                            if (s.IndexOf("СЛУЖЕБ") != -1)
                                            {
                                                // Type 4 uses the array number as its subtype, the
                                                // same as INI TypeMas 10, so each such array gets
                                                // its own subtype node.
                                                rec.mas_type = 4;
                                                rec.mas_subtype = rec.mas_num;
                                            }
                                            else
                                                if (s.IndexOf("РМПД") != -1)
                                                {
                                                    // Type 5 sets subtype 0 only when БУК is present.
                                                    // Otherwise subtype and array shift stay as the
                                                    // previous row left them.
                                                    rec.mas_type = 5;
                                                    if (s.IndexOf("БУК") != -1)
                                                        rec.mas_subtype = 0;

                                                }


                            }


                            // Тип записан в виде строки, необходимо преобразовать в число
                            rec.par_type = 4;
                            // If no row so far had a fifth column, Type is null and ToUpper
                            // throws, so the row is reported and skipped.
                            Type = Type.ToUpper();
                            // Codes are DOUBLE 0, SINGLE 1, LONGWORD 2, LONGINT 3, WORD 4,
                            // SMALLINT 5, BYTE 6 and SHORTINT 7. The comparison is exact, so any
                            // other text keeps the default 4.
                            if (Type.Equals("DOUBLE"))
                                rec.par_type = 0;
                            else if (Type.Equals("SINGLE"))
                                rec.par_type = 1;
                            else if (Type.Equals("LONGWORD"))
                                rec.par_type = 2;
                            else if (Type.Equals("LONGINT"))
                                rec.par_type = 3;
                            else if (Type.Equals("WORD"))
                                rec.par_type = 4;
                            else if (Type.Equals("SMALLINT"))
                                rec.par_type = 5;
                            else if (Type.Equals("BYTE"))
                                rec.par_type = 6;
                            else if (Type.Equals("SHORTINT"))
                                rec.par_type = 7;

                            // формат вывода в текстовом варианте 


                            if (OutFmt != null)
                            {
                                // Формат записан в виде строки, необходимо преобразовать в число
                                if (OutFmt.ToUpper().Contains("HEX"))
                                    rec.par_outfmt = 0;
                                else if (OutFmt.ToUpper().Contains("BIN"))
                                    rec.par_outfmt = 1;
                                else if (OutFmt.ToUpper().Contains("OCT"))
                                    rec.par_outfmt = 2;
                                else if (OutFmt.ToUpper().Contains("DEC"))
                                    rec.par_outfmt = 3;
                                else if (OutFmt.ToUpper().Contains("FLOAT"))
                                    rec.par_outfmt = 4;

                                else if (OutFmt.ToUpper().Contains("COMMENTCOMPARE"))
                                    rec.par_outfmt = 5;
                                else
                                    rec.par_outfmt = 0;
                            }

                            // By now par_outfmt holds the code of the first of HEX, BIN, OCT, DEC,
                            // FLOAT or COMMENTCOMPARE found in the format text (0 to 5), or 0 for
                            // anything else; a null format leaves it unchanged. Double.Parse uses
                            // the current culture, so the file's decimal separator must match it,
                            // and a mismatch throws and skips the row.
                            rec.par_scale = Double.Parse(Scale);
                            rec.par_add_value = Double.Parse(AddValue);

                            // Маска записана в HEX-формате
                            if (Mask.StartsWith("0x"))
                                rec.par_mask = UInt64.Parse(Mask.Substring(2), System.Globalization.NumberStyles.HexNumber);
                            else
                                rec.par_mask = UInt64.Parse(Mask);

                            // Смещение записано в HEX-формате
                            if (Shift.StartsWith("0x"))
                                rec.par_shift = UInt32.Parse(Shift.Substring(2), System.Globalization.NumberStyles.HexNumber);
                            else
                                rec.par_shift = UInt32.Parse(Shift);

                            // Colour is parsed last and is "-1" when column 12 is absent. Before
                            // it, mask and shift are read as hex after a lowercase "0x" prefix and
                            // as decimal otherwise; for example, "0xFF00" gives 65280.
                            rec.par_color = Int64.Parse(Color);

                            // Запоминаем имя SBL-файла
                            Tree.SBL = SBLFileName;

                            // The flat record and the tree leaf get the same FlatNumber, which
                            // links a tree parameter back to its flat entry.
                            Flat.V.Add(new FlatRecord(FlatNumber, rec.par_name, rec.par_comment, rec.par_outfmt, rec.par_scale, rec.par_color));

                            // Добавляем параметр в структуру дерева
                            Tree.Ins(rec.mas_type, rec.mas_subtype, rec.mas_num, rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);

                            FlatNumber++;

                        }
                        catch (Exception er)
                        {

                            // The error goes to the console with the raw row text and the
                            // exception, and reading continues with the next row.
                            Console.WriteLine("Ошибка в строке шаблона: " + row.LineText + "\n" + er);

                        }
                    }
                }
            }
            // Тип SHABLON_MODE.INI
            else if (mode == SHABLON_MODE.INI)
            {

                // Same numbering rule as CSV mode: sections that are excluded or fail take no
                // number.
                int FlatNumber = 1;
                // CfgIni loads the file as sections. Only sections whose name contains "Param"
                // describe parameters; all others are ignored.
                CfgIni v = new CfgIni(SBLFileName);
                // The file name is stored once here, while the CSV branch sets it for each row.
                Tree.SBL = SBLFileName;
                // The culture's decimal separator. Only its first character is used in the
                // replacements below.
                String c = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                foreach (INISection i in v.sections)
                {
                    if (i.INISectionName.Contains("Param"))
                    {
                        // NumberMas and TypeMas are converted before the try below, so a
                        // non-numeric value in either escapes the constructor instead of being
                        // reported for its section.
                        rec.mas_num = Convert.ToInt32(i.GetParametrValue("NumberMas", "0"));


                        // Тип массива записан числом, определяем тип и подтип
                        int q = Convert.ToInt32(i.GetParametrValue("TypeMas", "0"));
                        // TypeMas codes give the same type and subtype pairs as the CSV markers: 1
                        // is (1,0); 2, 3, 4, 5, 6 and 8 are type 2 with subtypes 7, 1, 2, 5, 3 and
                        // 0; 9 is (3,0); 10 is (4, array number); 11 is (5,0). Any other code, 0
                        // included, keeps the previous section's type and subtype.
                        switch (q)
                        {
                            case 1:
                                rec.mas_type = 1;
                                rec.mas_subtype = 0;
                                break;
                            case 2:
                                rec.mas_type = 2;
                                rec.mas_subtype = 7;
                                break;
                            case 3:
                                rec.mas_type = 2;
                                rec.mas_subtype = 1;
                                break;
                            case 4:
                                rec.mas_type = 2;
                                rec.mas_subtype = 2;
                                break;
                            case 5:
                                rec.mas_type = 2;
                                rec.mas_subtype = 5;
                                break;
                            case 6:
                                rec.mas_type = 2;
                                rec.mas_subtype = 3;
                                break;
                            case 8:
                                rec.mas_type = 2;
                                rec.mas_subtype = 0;
                                break;
                            case 9:
                                rec.mas_type = 3;
                                rec.mas_subtype = 0;
                                break;

                            case 10:
                                rec.mas_type = 4;
                                // The array number also serves as the subtype, which the utility
                                // switch further down relies on.
                                rec.mas_subtype = rec.mas_num;
                                break;
                            case 11:
                                rec.mas_type = 5;
                                rec.mas_subtype = 0;
                                break;

                        }

                        // From here, a failure skips only this section: it is shown in a message
                        // box and not stored.
                        try
                        {

                            // Offset is the word offset inside the array and becomes the sort key
                            // of the TParam leaf.
                            rec.mas_shift = Convert.ToInt32(i.GetParametrValue("Offset", "0"));

                            rec.par_comment = i.GetParametrValue("Comment", "");
                            rec.par_name = i.GetParametrValue("Name", "");

                            // Тип параметра записан числом
                            rec.par_type = Convert.ToInt32(i.GetParametrValue("TypePar", "4"));

                            // формат вывода в текстовом варианте 
                            rec.par_outfmt = Convert.ToInt32(i.GetParametrValue("OutputFmt", "0"));

                            // Keys missing from the section fall back to Scale 1 and AddValue 0.
                            try
                            {
                                // Both '.' and ',' are replaced with the culture separator, so
                                // "0.5" and "0,5" read as 0.5 under any culture; if that throws,
                                // only ',' is replaced.
                                rec.par_scale = Convert.ToDouble(i.GetParametrValue("Scale", "1").Replace('.', c[0]).Replace(',', c[0]));
                                rec.par_add_value = Convert.ToDouble(i.GetParametrValue("AddValue", "0").Replace('.', c[0]).Replace(',', c[0]));
                            }
                            catch (Exception)
                            {
                                // If this second attempt also throws, the exception reaches the
                                // outer catch and the section is skipped.
                                rec.par_scale = Convert.ToDouble(i.GetParametrValue("Scale", "1").Replace(',', c[0]));
                                rec.par_add_value = Convert.ToDouble(i.GetParametrValue("AddValue", "0").Replace(',', c[0]));
                            }



                            // A section without a Sys key gets the default subsystem text
                            // БЕССИСТЕМНЫЕ.
                            rec.par_subsys = i.GetParametrValue("Sys", "БЕССИСТЕМНЫЕ");

                            // Маска записана в виде числа, например 65535 или -1
                            string sMask = i.GetParametrValue("Mask", "0");
                            // A negative mask is a signed decimal such as -1. Its two's complement
                            // bits are cut to the width of par_type, so par_type must already be
                            // read. Example: -1 with par_type 4 gives 0xFFFF = 65535, with
                            // par_type 6 gives 255, and with par_type 0 or 1 all 64 bits stay set.
                            // A value that is not a decimal integer, such as 0xFF, throws, and the
                            // whole section is reported and skipped.
                            if (sMask.StartsWith("-"))
                            {
                                // The pointer cast below needs an unsafe context, and the project
                                // must allow unsafe code to compile.
                                ulong uMask;
                                unsafe
                                {
                                    // Convert.ToInt64 reads the text as a signed decimal; for
                                    // example, -1 sets all 64 bits.
                                    Int64 l = Convert.ToInt64(sMask);

                                    switch (rec.par_type)
                                    {
                                        case 0:
                                            // Types 0 and 1 keep the full 64-bit pattern. The
                                            // pointer cast reads the bits of l as ulong, so -1
                                            // becomes 0xFFFFFFFFFFFFFFFF.
                                            uMask = *(ulong*)&l;
                                            rec.par_mask = Convert.ToUInt64(uMask & 0xFFFFFFFFFFFFFFFF);
                                            break;
                                        case 1:
                                            uMask = *(ulong*)&l;
                                            rec.par_mask = Convert.ToUInt64(uMask & 0xFFFFFFFFFFFFFFFF);
                                            break;
                                        case 2:
                                            // For 32-bit types, the AND clears the high bits of l
                                            // before conversion, so the value is non-negative and
                                            // Convert.ToUInt64 accepts it. For example, -256 gives
                                            // 0xFFFFFF00.
                                            rec.par_mask = Convert.ToUInt64(l & 0x00000000FFFFFFFF);
                                            break;
                                        case 3:
                                            rec.par_mask = Convert.ToUInt64(l & 0x00000000FFFFFFFF);
                                            break;
                                        case 4:
                                            // 16-bit types: for example, -2 gives 0xFFFE, which is
                                            // 65534.
                                            rec.par_mask = Convert.ToUInt64(l & 0x000000000000FFFF);
                                            break;
                                        case 5:
                                            rec.par_mask = Convert.ToUInt64(l & 0x000000000000FFFF);
                                            break;
                                        case 6:
                                            // 8-bit types: for example, -16 gives 0xF0, which is
                                            // 240.
                                            rec.par_mask = Convert.ToUInt64(l & 0x00000000000000FF);
                                            break;
                                        case 7:
                                            rec.par_mask = Convert.ToUInt64(l & 0x00000000000000FF);
                                            break;
                                        default:
                                            // Type codes outside 0 to 7 are cut to 16 bits, the
                                            // same width as the default type 4.
                                            rec.par_mask = Convert.ToUInt64(l & 0x000000000000FFFF);
                                            break;
                                    }
                                }

                            }
                            else
                            {
                                // Non-negative masks are read as decimal and kept as given, with
                                // no cut to the type width; for example, 65535 stays 65535.
                                rec.par_mask = Convert.ToUInt64(sMask);
                            }
                            // Shift is converted as unsigned, so a negative value throws and the
                            // section is skipped.
                            rec.par_shift = Convert.ToUInt32(i.GetParametrValue("Shift", "0"));
                            // Colour defaults to -1 when the key is absent, the same as in CSV
                            // mode.
                            rec.par_color = Convert.ToInt64(i.GetParametrValue("Color", "-1"));

                            // A non-zero Exception key excludes the section: all its values are
                            // converted and checked, but it is stored nowhere and takes no flat
                            // number.
                            int Exception = Convert.ToInt32(i.GetParametrValue("Exception", "0"));
                            if (Exception == 0)
                            {
                                // As in CSV mode, the flat list and the tree receive the same
                                // FlatNumber.
                                Flat.V.Add(new FlatRecord(FlatNumber, rec.par_name, rec.par_comment, rec.par_outfmt, rec.par_scale, rec.par_color));

                                Tree.Ins(rec.mas_type, rec.mas_subtype, rec.mas_num, rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);

                                // Type 4 sections are also kept in the utility fields. Only the
                                // last section for each subtype remains, and a subtype outside 1
                                // to 11 still sets HaveUtilRec but fills no field.
                                if (rec.mas_type == 4)
                                {
                                    HaveUtilRec = true;
                                    switch (rec.mas_subtype)
                                    {
                                        case 1:
                                            // Each utility TParam is a separate object from the
                                            // tree leaf that Tree.Ins built, with the same values
                                            // and flat number.
                                            MPD_Util = new TParam(rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                       
                                        case 2:
                                            RS0_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 3:
                                            RS1_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 4:
                                            RS2_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                           break;
                                        case 5:
                                            RS3_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 6:
                                            RS4_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                         break;
                                        case 7:
                                            RS5_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 8:
                                            RS6_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 9:
                                            RS7_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 10:
                                            PM_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                            break;
                                        case 11:
                                            RMPD_Util = new TParam (rec.mas_shift, rec.par_comment, rec.par_name, rec.par_type, rec.par_scale, rec.par_add_value, rec.par_mask, rec.par_shift, rec.par_subsys, rec.par_outfmt, rec.par_color, FlatNumber);
                                          
                                            break;

                                    }

                                }
                                FlatNumber++;
                            }
                        }
                        catch (Exception e)
                        {

                            // The message shows the exception text and the section object, and
                            // reading goes on with the next section.
                            MessageBox.Show("Ошибка при записи параметра: " + e.Message + "\nПараметр:\n" + i, "worker2");
                        }
                    }
                }

            }
            // Неизвестный тип SHABLON_MODE
            else
                throw new Exception("Invalid value for SHABLON_MODE");

            // Sorting waits until all input is read, because Ins appends nodes in first-seen
            // order. Each level sorts by its own key through its IComparable implementation: type,
            // then subtype, then array number, then word offset.
            Tree.V.Sort();

            foreach (TMasTypes i in Tree.V)
            {
                i.V.Sort();
                foreach (TMasSubTypes j in i.V)
                {
                    j.V.Sort();
                    foreach (TMasNums k in j.V)
                    {
                        k.V.Sort();
                    }
                }
            }

        }


        // Переопределяем вывод текста
        public override string ToString()
        {
            // Prints the file name, then the text of each array type, which nests subtypes, array
            // numbers and parameters with growing tab indentation.
            StringBuilder text = new StringBuilder();

            // Имя sbl-файла
            text.AppendLine("Файл: " + Tree.SBL);

            foreach (TMasTypes i in Tree.V)
            {
                // AppendLine adds an empty line after each type, because TMasTypes.ToString
                // already ends with the newline of its last parameter.
                text.AppendLine(i.ToString());

            }

            return text.ToString();
        }


        // Выделяем из строки номер массива
        private string FindNumber(string str)
        {
            // Extracts a run of digits from the start of str as text. The first digit must be at
            // index 2 or lower, each further digit must lie within two positions of the previous
            // accepted one, and the result spans from the first accepted digit to the last.
            char[] mass = null;

            // LastNumberPos holds the index of the first accepted digit (-1 while there is none),
            // and FirstNumberPos holds the latest accepted digit. FirstNumberPos starts at 0,
            // which is why the first digit must sit at index 2 or lower.
            int LastNumberPos = -1;
            int FirstNumberPos = 0;
            int otrpoz = 0;
            string Summ = "";


            string Source = str;

            // Example from GetNumber: in "№12 РАЗ", '1' at index 1 passes (1-0 <= 2) and '2' at
            // index 2 follows, so the span is 1..2 and gives "12". A later digit such as the 3 in
            // "№12 СМЕЩЕНИЕ:3" lies too far from index 2 and is ignored.
            for (int i = 0; i < str.Length; i++)
            {

                mass = Source.ToCharArray();

                // Если текущий символ цифра
                if ((mass[i] >= '0') && (mass[i] <= '9'))
                {
                    // Если Source[i] находится рядом с последней цифрой
                    if ((i - FirstNumberPos) <= 2)
                    {
                        FirstNumberPos = i;

                        // Если LastNumberPos == -1, запомним позицию первой цифры
                        if (LastNumberPos == -1)
                            LastNumberPos = i;
                    }
                }
                else
                    otrpoz++;
            }

            // When no digit was accepted, Summ stays empty. GetNumber's int.Parse then throws, so
            // the CSV row is reported and skipped.
            if ((LastNumberPos >= 0) && (FirstNumberPos >= 0))
            {

                // Если это 0 пред числом, игнорируем его
                if ((mass[LastNumberPos] == '0') && (FirstNumberPos != LastNumberPos))
                    LastNumberPos++;

                // One leading zero is dropped when more digits follow, so "05" gives "5". A lone
                // "0" stays as it is.
                Summ = Source.Substring(LastNumberPos, FirstNumberPos - LastNumberPos + 1);
            }

            return Summ;
        }

        // Определяем номер массива
        private int GetNumber(string substr, string str)
        {
            // Returns 0 when substr is absent. Otherwise the search starts at the marker's last
            // character, ":" for "СМЕЩЕНИЕ:", so the number must begin within two characters of
            // it: "СМЕЩЕНИЕ: 4" gives 4, but with two spaces before the 4 nothing is found and
            // parsing throws.
            int bpos = 0;
            int idPos = str.IndexOf(substr);

            int ID;
            if (idPos != -1)
                bpos = int.Parse(FindNumber(str.Substring(idPos + substr.Length - 1)));
            else
            {
                ID = 0;

                return ID;
            }

            return bpos;
        }



    }

    /// <summary>
    /// Top tree level: one node per array type, holding its subtype nodes. ShablonTree.Ins creates
    /// one for each type not seen before.
    /// </summary>
    public class TMasTypes : IComparable<TMasTypes>
    {
        // тип массива
        public int Type_;

        // Ссылка на дочерние узлы
        public List<TMasSubTypes> V = new List<TMasSubTypes>();

        /// <summary>
        /// Built for the first parameter of a new type, so the node always starts with one subtype
        /// node that holds that parameter's chain down to its leaf.
        /// </summary>
        public TMasTypes(int mtype,
                         int msubtype,
                         int mnum,
                         int mshift,
                         string pcomment,
                         string pname,
                         int ptype,
                         double pscale,
                         double paddvalue,
                         UInt64 pmask,
                         UInt32 pshift,
                         string psubsys,
                         int poutfmt,
                         long pcolor,
                         int ParamNum)
        {
            Type_ = mtype;

            V.Add(new TMasSubTypes(msubtype,
                                  mnum,
                                  mshift,
                                  pcomment,
                                  pname,
                                  ptype,
                                  pscale,
                                  paddvalue,
                                  pmask,
                                  pshift,
                                  psubsys,
                                  poutfmt,
                                  pcolor,
                                  ParamNum));
        }

        // Вставка подтипа
        public void Ins(int msubtype,
                        int mnum,
                        int mshift,
                        string pcomment,
                        string pname,
                        int ptype,
                        double pscale,
                        double paddvalue,
                        UInt64 pmask,
                        UInt32 pshift,
                        string psubsys,
                        int poutfmt,
                        long pcolor,
                        int ParamNum)
        {
            // Linear search over the subtypes: a matching subtype takes the parameter, and
            // reaching the last node without a match appends a new subtype after it. For example,
            // subtypes [1] with msubtype 5 become [1, 5]; the final order comes from the sort in
            // ShablonMain.
            if (V.Count > 0)
            {
                for (int i = 0; i < V.Count; i++)
                {
                    if (V[i].SubType_ == msubtype)
                    {
                        V[i].Ins(mnum,
                                 mshift,
                                 pcomment,
                                 pname,
                                 ptype,
                                 pscale,
                                 paddvalue,
                                 pmask,
                                 pshift,
                                 psubsys,
                                 poutfmt,
                                 pcolor,
                                 ParamNum);
                        break;
                    }
                    else if (i == V.Count - 1 && V[i].SubType_ != msubtype)
                    {
                        V.Add(new TMasSubTypes(msubtype,
                                              mnum,
                                              mshift,
                                              pcomment,
                                              pname,
                                              ptype,
                                              pscale,
                                              paddvalue,
                                              pmask,
                                              pshift,
                                              psubsys,
                                              poutfmt,
                                              pcolor,
                                              ParamNum));
                        break;
                    }
                }

            }
            else
            {
                // Reached only when V has no nodes, which the constructor never leaves it with.
                V.Add(new TMasSubTypes(msubtype,
                                      mnum,
                                      mshift,
                                      pcomment,
                                      pname,
                                      ptype,
                                      pscale,
                                      paddvalue,
                                      pmask,
                                      pshift,
                                      psubsys,
                                      poutfmt,
                                      pcolor,
                                      ParamNum));
            }


        }

        // Переопределяем выводимый текст
        public override string ToString()
        {
            // A header line with the type number, then the text of each subtype, which carries its
            // own newlines.
            StringBuilder text = new StringBuilder();
            text.AppendLine("Массив типа: " + Type_);
            foreach (TMasSubTypes i in V)
            {
                text.Append(i);
            }

            return text.ToString();
        }

        #region IComparable<TMasTypes> Members

        /// <summary>
        /// Orders nodes by Type_, ascending. List.Sort uses this explicit implementation through
        /// Comparer&lt;T&gt;.Default.
        /// </summary>
        int IComparable<TMasTypes>.CompareTo(TMasTypes obj)
        {
            if (this.Type_ > obj.Type_)
                return 1;
            else if (this.Type_ < obj.Type_)
                return -1;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Second tree level: one node per subtype within a type, holding its array-number nodes.
    /// </summary>
    public class TMasSubTypes : IComparable<TMasSubTypes>
    {
        // подтип массива
        public int SubType_;

        // Ссылка на дочерние узлы
        public List<TMasNums> V = new List<TMasNums>();

        /// <summary>
        /// Starts with one array-number node for the parameter that caused it to be created.
        /// </summary>
        public TMasSubTypes(int msubtype,
                           int mnum,
                           int mshift,
                          string pcomment,
                          string pname,
                          int ptype,
                          double pscale,
                          double paddvalue,
                          UInt64 pmask,
                          UInt32 pshift,
                          string psubsys,
                          int poutfmt,
                          long pcolor,
                          int ParamNum)
        {
            SubType_ = msubtype;

            V.Add(new TMasNums(mnum,
                               mshift,
                                     pcomment,
                                     pname,
                                     ptype,
                                     pscale,
                                     paddvalue,
                                     pmask,
                                     pshift,
                                     psubsys,
                                     poutfmt,
                                     pcolor,
                                      ParamNum));
        }

        // Вставка номера массива
        public void Ins(int mnum,
                        int mshift,
                        string pcomment,
                        string pname,
                        int ptype,
                        double pscale,
                        double paddvalue,
                        UInt64 pmask,
                        UInt32 pshift,
                        string psubsys,
                        int poutfmt,
                        long pcolor,
                        int ParamNum)
        {
            // Same search as TMasTypes.Ins, one level down. A matching array number gets a new
            // TParam appended directly to its list, so two parameters with the same word offset
            // are both kept.
            if (V.Count > 0)
            {
                for (int i = 0; i < V.Count; i++)
                {
                    if (V[i].Num_ == mnum)
                    {
                        V[i].V.Add(new TParam(mshift,
                                       pcomment,
                                       pname,
                                       ptype,
                                       pscale,
                                       paddvalue,
                                       pmask,
                                       pshift,
                                       psubsys,
                                       poutfmt,
                                       pcolor,
                                       ParamNum));
                        break;
                    }
                    else if (i == V.Count - 1 && V[i].Num_ != mnum)
                    {
                        V.Add(new TMasNums(mnum,
                                     mshift,
                                     pcomment,
                                     pname,
                                     ptype,
                                     pscale,
                                     paddvalue,
                                     pmask,
                                     pshift,
                                     psubsys,
                                     poutfmt,
                                     pcolor,
                                    ParamNum));
                        break;
                    }
                }
            }
            else
            {
                V.Add(new TMasNums(mnum,
                                  mshift,
                                   pcomment,
                                   pname,
                                   ptype,
                                   pscale,
                                   paddvalue,
                                   pmask,
                                   pshift,
                                   psubsys,
                                   poutfmt,
                                   pcolor,
                                    ParamNum));
            }
        }

        // Переопределяем выводимый текст
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            // Indented by one tab under the type header.
            text.AppendLine("\tПодтип: " + SubType_);
            foreach (TMasNums i in V)
            {
                text.Append(i);
            }

            return text.ToString();
        }

        #region IComparable<TMasSubTypes> Members

        /// <summary>
        /// Ascending by SubType_, which in type 4 equals the array number.
        /// </summary>
        int IComparable<TMasSubTypes>.CompareTo(TMasSubTypes obj)
        {
            if (this.SubType_ > obj.SubType_)
                return 1;
            else if (this.SubType_ < obj.SubType_)
                return -1;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Third tree level: the parameters of one numbered array, in word-offset order once sorted.
    /// </summary>
    public class TMasNums : IComparable<TMasNums>
    {
        // номер массива
        public int Num_;

        // Ссылка на дочерние узлы
        public List<TParam> V = new List<TParam>();

        /// <summary>
        /// Created holding the parameter that introduced this array number.
        /// </summary>
        public TMasNums(int mnum,
                        int mshift,
                        string pcomment,
                        string pname,
                        int ptype,
                        double pscale,
                        double paddvalue,
                        UInt64 pmask,
                        UInt32 pshift,
                        string psubsys,
                        int poutfmt,
                        long pcolor,
                        int ParamNum)
        {
            Num_ = mnum;

            V.Add(new TParam(mshift,
                               pcomment,
                               pname,
                               ptype,
                               pscale,
                               paddvalue,
                               pmask,
                               pshift,
                               psubsys,
                               poutfmt,
                               pcolor,
                               ParamNum));
        }


        // Переопределяем выводимый текст
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            // Indented by two tabs under the subtype line.
            text.AppendLine("\t\tНомер массива: " + Num_);
            foreach (TParam i in V)
            {
                text.Append(i);
            }

            return text.ToString();
        }

        #region IComparable<TMasNums> Members

        /// <summary>
        /// Ascending by Num_.
        /// </summary>
        int IComparable<TMasNums>.CompareTo(TMasNums obj)
        {
            if (this.Num_ > obj.Num_)
                return 1;
            else if (this.Num_ < obj.Num_)
                return -1;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Leaf holding one parameter's converted fields and its flat number. Standalone instances also
    /// fill the utility fields of ShablonMain.
    /// </summary>
    public class TParam : IComparable<TParam>
    {
        public int mas_shift; // смещение внутри массива, номер слова
        public string par_comment;
        public string par_name;
        /// <summary>
        /// Type code from the template, 0 to 7 in CSV mode; in INI mode it also sets the width a
        /// negative mask is cut to.
        /// </summary>
        public int par_type;
        public double par_scale;
        public double par_add_value;
        /// <summary>
        /// Mask as read. In INI mode, negative masks are already cut to the type width.
        /// </summary>
        public UInt64 par_mask;
        public UInt32 par_shift;
        public string par_subsys;
        /// <summary>
        /// Output-format code: 0 to 5 from the CSV text, or the OutputFmt number as given in INI
        /// mode.
        /// </summary>
        public int par_outfmt;
        public Int64 par_color;
        /// <summary>
        /// Number of the matching FlatRecord in ShablonMain.Flat, counted from 1.
        /// </summary>
        public int Flat_Number;

        public TParam(int mshift,
                      string pcomment,
                      string pname,
                      int ptype,
                      double pscale,
                      double paddvalue,
                      UInt64 pmask,
                      UInt32 pshift,
                      string psubsys,
                      int poutfmt,
                      long pcolor,
                      int ParamNum)
        {
            mas_shift = mshift;
            par_comment = pcomment;
            par_name = pname;
            par_type = ptype;
            par_scale = pscale;
            par_add_value = paddvalue;
            par_mask = pmask;
            par_shift = pshift;
            par_subsys = psubsys;
            par_outfmt = poutfmt;
            par_color = pcolor;
            Flat_Number = ParamNum;

        }

        // Переопределяем выводимый текст
        public override string ToString()
        {
            // One tab-separated line per parameter, indented by three tabs. Output format and
            // colour are not printed.
            StringBuilder text = new StringBuilder();
            text.Append("\t\t\tСдвиг в массиве: " + mas_shift);
            text.Append("\tКомментарий: " + par_comment);
            text.Append("\tИмя: " + par_name);
            text.Append("\tТип: " + par_type);
            text.Append("\tМасштаб: " + par_scale);
            text.Append("\tДобавочное значение: " + par_add_value);
            text.Append("\tМаска: " + par_mask);
            text.Append("\tСдвиг: " + par_shift);
            text.Append("\tПодсистема: " + par_subsys);
            text.Append("\tПлоский номер: " + Flat_Number);

            // Ends with a newline so the array node can append its leaves back to back.
            return text.ToString() + '\n';
        }

        #region IComparable<TParam> Members

        /// <summary>
        /// Ascending by word offset. Equal offsets compare as 0, and List.Sort is not stable, so
        /// such parameters may change their relative order.
        /// </summary>
        int IComparable<TParam>.CompareTo(TParam obj)
        {
            if (this.mas_shift > obj.mas_shift)
                return 1;
            else if (this.mas_shift < obj.mas_shift)
                return -1;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Root of the parameter tree: the array-type nodes plus the template file name.
    /// </summary>
    public class ShablonTree
    {
        // Имя sbl-файла
        public string SBL;

        // Вставка типа массива
        public void Ins(int mtype,
                         int msubtype,
                         int mnum,
                         int mshift,
                         string pcomment,
                         string pname,
                         int ptype,
                         double pscale,
                         double paddvalue,
                         UInt64 pmask,
                         UInt32 pshift,
                         string psubsys,
                         int poutfmt,
                         long pcolor,
                         int ParamNum)
        {

            // Same search-or-append rule as the lower levels. For example, inserting (2,1,3), then
            // (2,5,3), then (2,1,3) gives type 2 with subtypes 1 and 5, and array 3 under subtype
            // 1 holds two parameters.
            if (V.Count > 0)
            {
                for (int i = 0; i < V.Count; i++)
                {
                    if (V[i].Type_ == mtype)
                    {
                        V[i].Ins(msubtype,
                                   mnum,
                                   mshift,
                                   pcomment,
                                   pname,
                                   ptype,
                                   pscale,
                                   paddvalue,
                                   pmask,
                                   pshift,
                                   psubsys,
                                   poutfmt,
                                   pcolor,
                                   ParamNum);
                        break;
                    }
                    else if (i == V.Count - 1 && V[i].Type_ != mtype)
                    {
                        V.Add(new TMasTypes(mtype,
                                         msubtype,
                                        mnum,
                                        mshift,
                                        pcomment,
                                        pname,
                                        ptype,
                                        pscale,
                                        paddvalue,
                                        pmask,
                                        pshift,
                                        psubsys,
                                        poutfmt,
                                        pcolor,
                                        ParamNum));
                        break;
                    }
                }
            }
            else
            {
                V.Add(new TMasTypes(mtype,
                                 msubtype,
                                 mnum,
                                 mshift,
                                 pcomment,
                                 pname,
                                 ptype,
                                 pscale,
                                 paddvalue,
                                 pmask,
                                 pshift,
                                 psubsys,
                                 poutfmt,
                                 pcolor,
                                 ParamNum));
            }
        }
        /// <summary>
        /// Array-type nodes, in first-seen order until ShablonMain sorts them. The field is
        /// declared after Ins, but its initializer runs at construction, so V exists before any
        /// call.
        /// </summary>
        public List<TMasTypes> V = new List<TMasTypes>();
    }

}
