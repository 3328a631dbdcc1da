using System;
using System.IO;
using System.Xml;

namespace Dalleno.CE.Control
{
	public class Utility
	{
		/// <summary>
		/// Both paths are the assembly's folder, taken from its Location. Log methods use LogPath and
		/// fall back to MainPath only when LogPath is an empty string.
		/// </summary>
		public static string MainPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		public static string LogPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// Replaces [APPPATH] with MainPath, the directory of this assembly.
		/// </summary>
		public static string GetCompleteFileName(string pstrFileName)
		{
			try
			{
				// Only the exact, case-sensitive token "[APPPATH]" is replaced. A name like
				// "[APPPATH]\cfg.xml" becomes the assembly's folder plus "\cfg.xml".
				return pstrFileName.Replace("[APPPATH]", MainPath);
			}
			catch (Exception ex)
			{
				// A null name throws here, gets logged, and comes back as null.
				LogError("Utility.GetCompleteFileName", ex);
				return pstrFileName;
			}

		}

		/// <summary>
		/// Returns its argument unchanged. Callers pass user-facing text through it, so the
		/// messages can be swapped out in one place.
		/// </summary>
		public static string GetGlobalString(string pstrName)
		{
			try
			{
				return pstrName;
			}
			catch(Exception ex)
			{
				LogError("Utility.GetGlobalString", ex);
				return pstrName;
			}
		}

		/// <summary>
		/// Every error line is appended to "~Dalleno.CE.Control.error.log" as date, time, where and
		/// message. A failure to write is swallowed, so logging never throws back into the caller.
		/// </summary>
		public static void LogError(string pstrWhere, Exception ex)
		{
			try
			{
				FileInfo lflinfo;
				if (LogPath != "")
					lflinfo = new FileInfo(LogPath + @"\~Dalleno.CE.Control.error.log");
				else
					lflinfo = new FileInfo(MainPath + @"\~Dalleno.CE.Control.error.log");

				using (StreamWriter lstmWriter = lflinfo.AppendText())
				{
					lstmWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrWhere + ";\t" + ex.Message);
				}
			}
			catch
			{
			}
			// The 100 ms pause runs even when the write fails, so each logged error slows its
			// calling thread.
			System.Threading.Thread.Sleep(100);
		}

		public static void LogError(string pstrWhere, string pstrMessage)
		{
			try
			{
				FileInfo lflinfo;
				if (LogPath != "")
					lflinfo = new FileInfo(LogPath + @"\~Dalleno.CE.Control.error.log");
				else
					lflinfo = new FileInfo(MainPath + @"\~Dalleno.CE.Control.error.log");

				using (StreamWriter lstmWriter = lflinfo.AppendText())
				{
					lstmWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrWhere + ";\t" + pstrMessage);
				}
			}
			catch
			{
			}
			System.Threading.Thread.Sleep(100);
		}

		/// <summary>
		/// Unlike LogError, the event and trace loggers do not pause after writing.
		/// </summary>
		public static void LogEvent(string pstrMessage)
		{
			try
			{

				FileInfo lflinfo;
				if (LogPath != "")
					lflinfo = new FileInfo(LogPath + @"\~Dalleno.CE.Control.event.log");
				else
					lflinfo = new FileInfo(MainPath + @"\~Dalleno.CE.Control.event.log");

				using (StreamWriter lstmWriter = lflinfo.AppendText())
				{
					lstmWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrMessage);
				}
			}
			catch
			{
			}

		}

		public static void LogTrace(string pstrMessage)
		{
			try
			{
				FileInfo lflinfo;
				if (LogPath != "")
					lflinfo = new FileInfo(LogPath + @"\~Dalleno.CE.Control.trace.log");
				else
					lflinfo = new FileInfo(MainPath + @"\~Dalleno.CE.Control.trace.log");

				using (StreamWriter lstmWriter = lflinfo.AppendText())
				{
					lstmWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrMessage);
				}
			}
			catch
			{
			}

		}


		/// <summary>
		/// This method does an inefficient search of the child XmlNodes
		/// of the parameter pNodeList for a child XmlNode whose Name == pstrName.
		/// pNodeList is usually obtained by calling ChildNodes on XmlNode.
		/// </summary>
		/// <param name="pNodeList">Node list supplied by obtaining a child ChildNodes from an XmlNode</param>
		/// <param name="pstrName">The name of the first child of this XML node which will
		/// be returned.</param>
		/// <returns>Node with a specified name, found by searching the node list</returns>
		public static XmlNode xmlSelectNode(XmlNodeList pNodeList, string pstrName)
		{
			try
			{
				// Returns the first match only, and the match is case-sensitive. Later siblings
				// with the same name are ignored.
				foreach (XmlNode lNode in pNodeList)
				{
					if (lNode.Name == pstrName)
						return lNode;
				}

				return null;
			}
			catch (Exception ex)
			{
				LogError("Utility.xmlSelectNode", ex);

				return null;
			}
		}

		/// <summary>
		/// This method does an inefficient search of the child XmlNodes
		/// of the parameter pNode for a child XmlNode whose Name == pstrName.
		/// </summary>
		/// <param name="pstrName">The name of the first child of this XML node which will
		/// be returned.</param>
		public static XmlNode xmlSelectNode(XmlNode pNode, string pstrName)
		{
			try
			{
				foreach (XmlNode lNode in pNode.ChildNodes)
				{
					if (lNode.Name == pstrName)
						return lNode;
				}
				return null;
			}
			catch (Exception ex)
			{
				LogError("Utility.xmlSelectNode2", ex);

				return null;
			}

		}

		/// <summary>
		/// This method does two iterators through the child XmlNodes
		/// of the parameter pNode, then the two children found by matching
		/// names.
		/// </summary>
		/// <param name="pstrName1">The name of the first child of pNode, which will
		/// be subsequently searched for child nodes itself.</param>
		/// <param name="pstrName2">The name of the child of the first child of pNode.</param>
		public static XmlNode xmlSelectNode(XmlNode pNode, string pstrName1, string pstrName2)
		{
			try
			{
				// If the first name is missing, the inner call returns null. The outer call then
				// fails on null ChildNodes, which is logged under "Utility.xmlSelectNode2", and
				// the result is null.
				return xmlSelectNode(xmlSelectNode(pNode, pstrName1), pstrName2);
			}
			catch (Exception ex)
			{
				LogError("Utility.xmlSelectNode3", ex);

				return null;
			}

		}

		/// <summary>
		/// Iterate through pNode's child nodes to find the pstrElement's value.
		/// </summary>
		public static string xmlReadElementXML(XmlNode pxmlNode, string pstrElement)
		{
			try
			{
				// Element names are always looked up in upper case, so this matches the tags
				// written by xmlBuildElement. A missing element throws on InnerXml, which is
				// logged, and returns "".
				return xmlSelectNode(pxmlNode.ChildNodes, pstrElement.ToUpper()).InnerXml;
			}
			catch (Exception ex)
			{
				LogError("Utility.xmlReadElementXML", ex);
				return "";
			}
		}

		public static string xmlBuildElement(string pstrName, string pstrValue)
		{
			// The name is upper-cased, but the value is inserted as-is without escaping. Every
			// element ends with a trailing space, so concatenated elements stay separated.
			return "<" + pstrName.ToUpper() + ">" + pstrValue + "</" + pstrName.ToUpper() + "> ";
		}

		public static string xmlBuildElement(string pstrName, string pstrValue, string pstrAttributes)
		{
			// Only an exact empty string omits the attribute text. A null value is added as "<
			// NAME >" with a blank.
			if (pstrAttributes != "")
				return "<" + pstrName.ToUpper() + " " + pstrAttributes + ">" + pstrValue + "</" + pstrName.ToUpper() + "> ";
			else
				return "<" + pstrName.ToUpper() + ">" + pstrValue + "</" + pstrName.ToUpper() + "> ";
		}

		public static string xmlReadDataElement(string pstrXML, string pstrMain, string pstrElement)
		{
			try
			{
				XmlDocument lxmlDocument = new XmlDocument();
				lxmlDocument.LoadXml(pstrXML);
				// Expects the shape <MAIN><DATA><ELEMENT>. Any parse failure or missing level
				// falls into the catch and returns "" without logging.
				XmlNode lxmlNode = lxmlDocument.GetElementsByTagName(pstrMain.ToUpper()).Item(0);
				return xmlSelectNode(xmlSelectNode(lxmlNode.ChildNodes, "DATA").ChildNodes, pstrElement.ToUpper()).InnerXml;
			}
			catch
			{
				return "";
			}
		}

		public static string xmlReadDataElement(XmlNode pxmlNode, string pstrElement)
		{
			try
			{
				return xmlSelectNode(xmlSelectNode(pxmlNode.ChildNodes, "DATA").ChildNodes, pstrElement.ToUpper()).InnerXml;
			}
			catch
			{
				return "";
			}
		}

		public static string xmlReadElement(XmlNode pxmlNode, string pstrElement)
		{
			try
			{
				return xmlSelectNode(pxmlNode.ChildNodes, pstrElement.ToUpper()).InnerXml;
			}
			catch
			{
				return "";
			}
		}


		/// <summary>
		/// An element that exists but is empty returns the default, the same as a missing element.
		/// </summary>
		public static string xmlReadElement(XmlNode pxmlNode, string pstrElement, string pstrDefault)
		{
			try
			{
				string lstrIV = xmlSelectNode(pxmlNode.ChildNodes, pstrElement.ToUpper()).InnerXml;
				if (lstrIV != "")
					return lstrIV;
				else
					return pstrDefault;
			}
			catch
			{
				return pstrDefault;
			}
		}
	}
}
