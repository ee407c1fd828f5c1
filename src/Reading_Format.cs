using System.Xml;	// для возможности сериализации любого типа данных
using System.IO;	// этот using нужен для записи в файл
using System.Xml.Serialization;	// этот using нужен для сериализации

// представление типов для сериализации данных для отображения

[XmlRoot("Categories")]
public class ERFD_Categories
{
    [XmlElement("Category")]
    public ERFD_Category[] Categories;


}//public class ERFD_Categories

[XmlRoot("Category")]
public class ERFD_Category
{
    [XmlAttribute]
    public string name;

    [XmlElement("Var")]
    public ERFD_Category_Var[] Vars;


}//public class ERFD_Category

[XmlRoot("VAR")]
public class ERFD_Category_Var
    {
        [XmlAttribute]
        public string name;


    }//public class ERFD_Category_Var

[XmlRoot("Bit")]
public class ERFD_Bit
{
    [XmlAttribute]
    public int index;
    [XmlAttribute]
    public string signalName;
    [XmlAttribute]
    public bool mustBeSet;

}//public class ERFD_Bit

[XmlRoot("State")]
public class ERFD_Bitset_State
{
    [XmlAttribute]
    public string name;
    [XmlAttribute]
    public int val;
    [XmlAttribute]
    public bool mustBeSet;

}//public class ERFD_Bitset_State

[XmlRoot("Bitset")]
public class ERFD_Bitset
            {
                [XmlAttribute]
                public string name;
                [XmlAttribute]
                public int start;
                [XmlAttribute]
                public int len;
                [XmlAttribute]
                public string show;

                /// <summary>
                /// Optional named values of a bitset; each becomes a combo keyed by val.
                /// </summary>
                [XmlElement("State")]
                public ERFD_Bitset_State[] States;


            }//public class ERFD_Bitset

[XmlRoot("Var")]
    public class ERFD_Var
    {
        [XmlAttribute]
        public string type;

        [XmlAttribute]
        public string origName;

        [XmlElement("Bitset")]
        public ERFD_Bitset[] Bitsets;

        /// <summary>
        /// Both Bitsets and Bits may be absent; the constructor tests each for null before use.
        /// </summary>
        [XmlElement("Bit")]
        public ERFD_Bit[] Bits;


    }//public class ERFD_Var

[XmlRoot("DigitalSet")]
    public class ERFD_DigitalSet
    {
        [XmlElement("Var")]
        public ERFD_Var[] Vars;
    }

[XmlRoot("Vars")]
public class ERFD_Vars
{
    /// <summary>
    /// Only one DigitalSet is kept; its Vars array must not be null, because its Length is read
    /// without a check.
    /// </summary>
    [XmlElement("DigitalSet")]
    public ERFD_DigitalSet DigitalSets;
}

[XmlRoot("ReportFormatDescr")]
public class ERFD_ReportFormatDescr
{
    /// <summary>
    /// The constructor uses Vars only; Categories is deserialized and then left unused.
    /// </summary>
    public ERFD_Vars Vars;
    public ERFD_Categories Categories;

}//[XmlRoot("ReportFormatDescr")] public class ERFD_ReportFormatDescr
