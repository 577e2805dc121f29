using System.Xml.Serialization;

namespace FssElnV2
{
	/// <summary>
	/// Данные доверенности
	/// </summary>
	[XmlRoot(ElementName = "powerOfAttorneyLink", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
	public class PowerOfAttorneyLink
	{
		/// <summary>
		/// Код уполномоченного лица
		/// </summary>
		[XmlElement(ElementName = "uuid", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
		public string Uuid { get; set; }

		/// <summary>
		/// XmlSerializer requires this public parameterless constructor to create the object when
		/// reading Authority.
		/// </summary>
		public PowerOfAttorneyLink()
		{}
	}
}
