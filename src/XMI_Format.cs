using System.Xml;	// для возможности сериализации любого типа данных
using System.IO;	// этот using нужен для записи в файл
using System.Xml.Serialization;	// этот using нужен для сериализации

// представление типов для сериализации данных в способах накопления параметров

[XmlRoot("par")]
public class XMI_Par
{
	[XmlAttribute]
	public int id;
	[XmlAttribute]
	public double coef;
	[XmlAttribute]
	public string name;
}//public class XMI_Par


[XmlRoot("Analog")]
public class XMI_Analog
{
	[XmlElement("par")]
	public XMI_Par[] Parameters;

}//public class XMI_Analog

[XmlRoot("Settings")]
public class XMI_Settings
{
	[XmlElement("Analog")]
        public XMI_Analog Analog_Parameters;

}//public class XMI_Settings
