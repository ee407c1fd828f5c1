/*
 * Plain data record with public fields and no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace worker2
{
    public class SBL_Record
    {
        public int mas_type;
        public int mas_subtype;
        public int mas_num;
        public int mas_shift;
        public string par_comment;
        public string par_name;
        public int par_type;
        public double par_scale;
        public double par_add_value;
        public UInt64 par_mask;
        public UInt32 par_shift;
        public string par_subsys;
        public int par_outfmt;
        public Int64 par_color;
        public int TypeMas;
        public string TmiWord;
        public string ShortName;
        /// <summary>
        /// Each instance gets its own empty dictionary at construction, so Values is not null
        /// unless it is reassigned.
        /// </summary>
        public Dictionary<long, string> Values = new Dictionary<long, string>();
    }
}
