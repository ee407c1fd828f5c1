using System.Xml;	// для возможности сериализации любого типа данных
using System.IO;	// этот using нужен для записи в файл
using System.Xml.Serialization;	// этот using нужен для сериализации

// представление типов для сериализации данных в телеметрии
[XmlRoot("VAR")]
public class TFD_VAR
{
	[XmlAttribute]
	public string name;
	[XmlAttribute]
	public int size;
	[XmlAttribute]
	public string type;
	[XmlAttribute]
	public double coefficient;
	[XmlAttribute]
	public string show;
	[XmlAttribute]
	public string comment;

}//public class TFD_VAR

[XmlRoot("Variable_Description")]
public class TFD_Variable_Description
{
	/// <summary>
	/// Starts as an empty array, so a file without VAR elements gives zero variables instead of
	/// null.
	/// </summary>
	[XmlElement("VAR")]
	public TFD_VAR[] Vars = new TFD_VAR[0];

}//public class TFD_Variable_Description


[XmlRoot("WRD")]
public class TFD_WRD
    {
	[XmlAttribute]
	public int Number;
	[XmlAttribute]
	public string name;
	[XmlAttribute]
	public byte beg;
	[XmlAttribute]
	public byte qntt;
	[XmlAttribute]
	public byte var_beg;

    }//public class TFD_WRD


[XmlRoot("ARR")]
public class TFD_ARR
    {
	[XmlAttribute]
	public int Number;

	/// <summary>
	/// Left null when an ARR has no WRD elements, and the constructor's foreach over Words then
	/// throws.
	/// </summary>
	[XmlElement("WRD")]
	public TFD_WRD[] Words;

    }//public class TFD_ARR


[XmlRoot("Arrays_Description")]
public class TFD_Arrays_Description
{
	/// <summary>
	/// Left null when there are no ARR elements, and the constructor reads its Length without a
	/// check.
	/// </summary>
	[XmlElement("ARR")]
	public TFD_ARR[] Arrays;

}//public class TFD_Arrays_Description


/// <summary>
/// Root of the digital format file; both child sections must be present because the constructor
/// reads them without null checks.
/// </summary>
[XmlRoot("Telemetry_data_file")]
public class TFD_Telemetry_data_file
    {
	public TFD_Variable_Description Variable_Description;
        public TFD_Arrays_Description Arrays_Description;

    }//public class TFD_Telemetry_data_file
