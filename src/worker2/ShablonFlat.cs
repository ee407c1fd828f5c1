/*
 * Holds a list of parameter records and can print them or save them as a semicolon-separated text
 * file, one record per line. Records sort by name through their IComparable implementation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace worker2
{
    public class ShablonFlat
    {

        public List<FlatRecord> V = new List<FlatRecord>();

        /// <summary>
        /// Concatenates the records with no separator between them; each record's text begins with
        /// a tab.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strBuf = new StringBuilder();
            foreach (FlatRecord r in V)
            {
                strBuf.Append(r);
            }
            return strBuf.ToString();
        }

        public void SaveToFile(String FileName)
        {
            // FileMode.Create replaces any existing file. The text is encoded with code page 1251.
            using (StreamWriter outStream = new StreamWriter(new FileStream(FileName, FileMode.Create), Encoding.GetEncoding(1251)))
            {
                foreach(FlatRecord r in V)
                {
                    // Name and Comment are quoted and Color is not written. For example, ID 5,
                    // Name U1, Comment x, Format 2, Scale 0.5 gives 5;"U1";"x";2;0.5 with a '\n'
                    // line end. Scale follows the current culture's number format.
                    outStream.Write("{0};\"{1}\";\"{2}\";{3};{4}\n",r.ID,r.Name,r.Comment,r.Format,r.Scale);
                }
                outStream.Flush();
            }
        }
    }

    public class FlatRecord : IComparable<FlatRecord>
    {
        public int ID;
        public String Name;
        public String Comment;
        public int Format; 
        public double Scale;
        public long Color = -1;

        public FlatRecord(int ID_, string Name_, string Comment_, int Format_, double Scale_, long color)
        {
            ID = ID_;
            Name = Name_;
            Comment = Comment_;
            Format = Format_;
            Scale = Scale_;
            Color = color;
        }

        public override string ToString()
        {
            StringBuilder strBuf = new StringBuilder();
            strBuf.Append("\tID: " + ID);
            strBuf.Append("\tName: " + Name);
            strBuf.Append("\tComment: " + Comment);
            strBuf.Append("\tFormat: " + Format);
            strBuf.Append("\tScale: " + Scale);
            return strBuf.ToString();
        }

        /// <summary>
        /// The comparison is an explicit interface implementation, so it is reached through
        /// IComparable&lt;FlatRecord&gt;, as List.Sort does, and it orders records by Name using
        /// the current culture's string comparison.
        /// </summary>
        int IComparable<FlatRecord>.CompareTo(FlatRecord obj)
        {
            return Name.CompareTo(obj.Name);
        }
    }
}
