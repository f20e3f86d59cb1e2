/*
 * Pairs an XML document, which may be null, with its file name.
 */
using System.Xml;
using JetBrains.Annotations;

public class DocumentContext
{
    [CanBeNull]
    public XmlDocument doc;
    public string filename;
}
