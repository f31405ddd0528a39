/*
 * Turns a string array into bytes and back, either as a DER sequence of octet strings or as XML
 * field elements, and frames each message on the stream through a forwarder. AbstractActor also
 * calls Encode on its own to get the bytes it signs, so decoding and then re-encoding must give
 * back the same bytes.
 */
using System.Formats.Asn1;
using System.Text;
using System.Xml.Linq;

namespace X509.Actors.Parsing
{
	public abstract class AbstractForwarder
	{
		public abstract void Write(Stream stream, byte[] message);
		public abstract byte[] Read(Stream stream);
	}

	public class PlainForwarder : AbstractForwarder
	{
		public override void Write(Stream stream, byte[] message)
		{
			// Writes a four-byte length before the bytes. The writer is not disposed because
			// disposing it would close the shared stream.
			BinaryWriter writer=new BinaryWriter(stream);
			writer.Write(message.Length);
			writer.Write(message);
		}

		public override byte[] Read(Stream stream)
		{
			BinaryReader reader=new BinaryReader(stream);
			// ReadBytes returns fewer bytes than the prefix says when the stream ends early.
			return reader.ReadBytes(reader.ReadInt32());
		}
	}

	public abstract class AbstractParser(Encoding encoding, AbstractForwarder forwarder)
	{
		protected Encoding encoding=encoding;

		public abstract byte[] Encode(string[] fields);
		public abstract string[] Decode(byte[] message);

		public void Send(Stream stream, string[] fields)
		{
			forwarder.Write(stream, Encode(fields));
		}

		public string[] Receive(Stream stream)
		{
			return Decode(forwarder.Read(stream));
		}
	}

	public class ASN1Parser(Encoding encoding, AbstractForwarder forwarder) : AbstractParser(encoding, forwarder)
	{
		public override byte[] Encode(string[] fields)
		{
			AsnWriter writer=new AsnWriter(AsnEncodingRules.DER);
			using (writer.PushSequence()){
				foreach (string field in fields){
					// An empty string becomes an empty octet string and decodes back to an empty
					// string, and Initiator does send empty fields.
					writer.WriteOctetString(encoding.GetBytes(field));
				}
			}
			return writer.Encode();
		}

		public override string[] Decode(byte[] message)
		{
			AsnReader reader=new AsnReader(message, AsnEncodingRules.DER).ReadSequence();
			string[] fields=[];
			while (reader.HasData){
				fields=[.. fields, encoding.GetString(reader.ReadOctetString())];
			}
			return fields;
		}
	}

	public class XmlParser(Encoding encoding, AbstractForwarder forwarder) : AbstractParser(encoding, forwarder)
	{
		public override byte[] Encode(string[] fields)
		{
			return encoding.GetBytes(new XElement("message", fields.Select(field => new XElement("field", field))).ToString());
		}

		public override string[] Decode(byte[] message)
		{
			// Element names are not checked: the text of every child becomes a field, and an empty
			// <field /> gives an empty string.
			return XElement.Parse(encoding.GetString(message)).Elements().Select(field => field.Value).ToArray();
		}
	}
}
