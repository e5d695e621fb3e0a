/*
 * IXmlSerializableData pairs PreSerialize and PostDeserialize hooks with handlers whose signatures
 * match XmlSerializer's UnknownElement and UnknownNode events.
 */
using System.Xml.Serialization;

namespace BuildPlus
{
	public interface IXmlSerializableData
	{
		void PreSerialize();
		void PostDeserialize();

		void OnUnknownElement(object sender, XmlElementEventArgs e);
		void OnUnknownNode(object sender, XmlNodeEventArgs e);
	}
}
