/*
 * Maps the authorities element of the signature namespace to a list of Authority entries for
 * XmlSerializer, one per authority child element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;



namespace FssElnV2
{
	/// <summary>
	/// Доверенные лица
	/// </summary>
	[XmlRoot(ElementName = "authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")]
	public class Authorities
	{
		[XmlElement(ElementName = "authority", Namespace = "urn:ru:fss:integration:types:signature:v01")]
		public List<Authority> Authority { get; set; }

		public Authorities()
		{}
	}
}
