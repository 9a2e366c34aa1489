using System.Xml;

/// <summary>
/// Builds element paths in a document, as the registry writes its keys.
/// </summary>
public static class XmlDocumentExtensions
{
	/// <summary>
	/// Returns the element at the slash-separated path under the document element, making the
	/// elements that are missing; empty steps are skipped, so "//A/B" is "A/B".
	/// </summary>
	public static XmlNode CreateNodeFromXPath(this XmlDocument document, string xpath)
	{
		XmlNode node = document.DocumentElement;
		foreach (string name in xpath.Split('/'))
		{
			if (string.IsNullOrEmpty(name))
				continue;

			XmlNode child = node.SelectSingleNode(name);
			if (null == child)
				child = node.AppendChild(document.CreateElement(name));
			node = child;
		}
		return node;
	}
}
