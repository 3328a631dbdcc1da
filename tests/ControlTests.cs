/*
 * Builds XML fragments with the Control Utility helpers, wraps them in a ROOT element and reads
 * them back through the element, inner-XML, node and DATA-element readers, covering missing and
 * empty elements, then checks clsCRC.generate_crc on fixed inputs.
 */
using System.Text;
using System.Xml;
using Dalleno.CE.Control;
using Xunit;

namespace Dalleno.CE.Tests
{
	public class ControlXmlAndCrcTests
	{
		/// <summary>
		/// A single root element lets several built siblings parse as one document.
		/// </summary>
		static XmlNode Root(string pstrInner)
		{
			XmlDocument lxmlDocument = new XmlDocument();
			lxmlDocument.LoadXml("<ROOT>" + pstrInner + "</ROOT>");
			return lxmlDocument.DocumentElement;
		}

		[Fact]
		public void BuiltElementsReadBack()
		{
			// The builder upper-cases the tag and appends a space after the closing tag.
			Assert.Equal("<NAME>v</NAME> ", Utility.xmlBuildElement("name", "v"));
			XmlNode lRoot = Root(Utility.xmlBuildElement("name", "v")
				+ Utility.xmlBuildElement("cfg", Utility.xmlBuildElement("inner", "7"), "id=\"1\"")
				+ Utility.xmlBuildElement("empty", "", ""));

			// A lower-case name still finds the upper-cased tag the builder wrote.
			Assert.Equal("v", Utility.xmlReadElement(lRoot, "name"));
			Assert.Equal("v", Utility.xmlReadElement(lRoot, "name", "d"));
			Assert.Equal("<INNER>7</INNER>", Utility.xmlReadElementXML(lRoot, "cfg"));
			Assert.Equal("1", Utility.xmlSelectNode(lRoot, "CFG").Attributes["id"].Value);
			Assert.Equal("7", Utility.xmlSelectNode(lRoot, "CFG", "INNER").InnerText);
			Assert.Equal("NAME", Utility.xmlSelectNode(lRoot.ChildNodes, "NAME").Name);
		}

		[Fact]
		public void MissingElementsGiveDefaults()
		{
			XmlNode lRoot = Root(Utility.xmlBuildElement("empty", ""));
			Assert.Equal("", Utility.xmlReadElement(lRoot, "none"));
			Assert.Equal("d", Utility.xmlReadElement(lRoot, "none", "d"));
			// An element that exists but is empty also yields the default.
			Assert.Equal("d", Utility.xmlReadElement(lRoot, "empty", "d"));
			Assert.Equal("", Utility.xmlReadElementXML(lRoot, "none"));
			Assert.Null(Utility.xmlSelectNode(lRoot, "none"));
			Assert.Null(Utility.xmlSelectNode(lRoot, "NONE", "EMPTY"));
		}

		[Fact]
		public void DataElementReadsFromStringAndNode()
		{
			string lstrXML = "<MAIN><DATA><X>5</X></DATA></MAIN>";
			Assert.Equal("5", Utility.xmlReadDataElement(lstrXML, "main", "x"));
			Assert.Equal("", Utility.xmlReadDataElement(lstrXML, "main", "y"));
			// Unparsable XML such as an unclosed MAIN gives an empty string rather than an
			// exception.
			Assert.Equal("", Utility.xmlReadDataElement("<MAIN>", "main", "x"));
			XmlDocument lxmlDocument = new XmlDocument();
			lxmlDocument.LoadXml(lstrXML);
			Assert.Equal("5", Utility.xmlReadDataElement(lxmlDocument.DocumentElement, "x"));
			// The node overload looks under a DATA child, so an X directly under the root is not
			// found.
			Assert.Equal("", Utility.xmlReadDataElement(Root("<X>5</X>"), "x"));
		}

		[Fact]
		public void GenerateCrc()
		{
			// CRC-16, polynomial 0x1021 MSB first, seed 0x08AE, worked out bit by bit outside the project
			Assert.Equal(0x00C4, clsCRC.generate_crc(Encoding.ASCII.GetBytes("123456789")));
			// Empty input returns the seed unchanged, while null gives 0.
			Assert.Equal(0x08AE, clsCRC.generate_crc(new byte[0]));
			Assert.Equal(0, clsCRC.generate_crc(null));
		}
	}
}
