/*
 * Holds one authority entry for XmlSerializer: a reference id string and a power-of-attorney link,
 * each bound to its element name in the signature or mchd namespace.
 */
using System.Xml.Serialization;

namespace FssElnV2
{
	[XmlRoot(ElementName = "authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")]
	public class Authority
	{
		/// <summary>
		/// Ссылка
		/// </summary>
		[XmlElement(ElementName = "referenceId", Namespace = "urn:ru:fss:integration:types:signature:v01")]
		public string ReferenceId { get; set; }

		/// <summary>
		/// Данные доверенности
		/// </summary>
		[XmlElement(ElementName = "powerOfAttorneyLink", Namespace = "urn:ru:fss:integration:types:mchd:v01")]
		public PowerOfAttorneyLink PowerOfAttorneyLink { get; set; }

		public Authority()
		{}
	}
}
