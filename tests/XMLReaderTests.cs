/*
 * Checks XMLReader against a small settings document and a missing file. Node finds a child of the
 * root by name, or the i-th matching child under a given node while skipping other elements, and
 * gives null when there is none. The assembly attribute turns off parallel test runs for every
 * test here.
 */
using System.IO;
using System.Xml;
using galdalia.ReadXML;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class XMLReaderTests
	{
		[Fact]
		public void NodeFindsTheIthMatchNestedNodesAndNullForAbsentOnes()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<BC_POP3Client><Interval>5</Interval><Pop3>"
				+ "<Account login=\"a\" /><Note /><Account login=\"b\" /><Account login=\"c\" /></Pop3></BC_POP3Client>");
			XMLReader xml = new XMLReader(path);
			// Deleted at once, so the reader must have loaded the file in its constructor.
			File.Delete(path);

			Assert.Equal("5", xml.Node("Interval").InnerText);
			Assert.Equal("b", xml.Node("Account", xml.Node("Pop3"), 1).Attributes["login"].Value);
			Assert.Equal("c", xml.Node("Account", xml.Node("Pop3"), 2).Attributes["login"].Value);
			Assert.Equal("a", xml.Node("Account", xml.Node("Pop3")).Attributes["login"].Value);
			Assert.Null(xml.Node("Account", xml.Node("Pop3"), 3));
			// Account sits under Pop3, not directly under the root, so the single-argument form
			// does not find it.
			Assert.Null(xml.Node("Account"));
			Assert.Null(xml.Node("sqlConnection"));
		}

		[Fact]
		public void AMissingFileGivesAnEmptyDocument()
		{
			XMLReader xml = new XMLReader(Path.Combine(Path.GetTempPath(), "no-such-settings.xml"));

			Assert.Null(xml.xmlDoc.DocumentElement);
			Assert.Null(xml.Node("Interval"));
			// A null parent also gives null.
			Assert.Null(xml.Node("Interval", (XmlDocument)null));
		}
	}
}
