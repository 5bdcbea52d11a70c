// Stands in for the PList library: the Apple property-list object model that reads the
// embedded XML plists (formula symbols, LaTeX help, skins). Reads dict, array, string,
// integer and real, the element kinds the program reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PList
{
    /// <summary>
    /// Load parses the stream's XML plist and converts the first element inside its root into these
    /// types, recursively; a dict's child elements are read in pairs, key then value, and an
    /// element kind not handled here throws FormatException.
    /// </summary>
    public interface IPListElement { }

    public class PListDict : Dictionary<string, IPListElement>, IPListElement { }

    public class PListArray : List<IPListElement>, IPListElement { }

    public class PListString : IPListElement
    {
        public string Value { get; set; }

        public static implicit operator string(PListString s) => s?.Value;
    }

    public class PListInteger : IPListElement
    {
        public long Value { get; set; }
    }

    public class PListReal : IPListElement
    {
        public double Value { get; set; }
    }

    public class PListRoot
    {
        public IPListElement Root { get; set; }

        /// <summary>
        /// Reads an XML plist (&lt;plist&gt; holding one element) from the stream.
        /// </summary>
        public static PListRoot Load(Stream stream)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using (var reader = XmlReader.Create(stream, settings))
            {
                return new PListRoot { Root = ReadElement(XDocument.Load(reader).Root.Elements().First()) };
            }
        }

        private static IPListElement ReadElement(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "dict":
                    var dict = new PListDict();
                    var children = e.Elements().ToList();
                    for (int i = 0; i + 1 < children.Count; i += 2)
                    {
                        dict[children[i].Value] = ReadElement(children[i + 1]);
                    }
                    return dict;
                case "array":
                    var array = new PListArray();
                    array.AddRange(e.Elements().Select(ReadElement));
                    return array;
                case "string":
                    return new PListString { Value = e.Value };
                case "integer":
                    return new PListInteger { Value = long.Parse(e.Value.Trim(), CultureInfo.InvariantCulture) };
                case "real":
                    return new PListReal { Value = double.Parse(e.Value.Trim(), CultureInfo.InvariantCulture) };
                default:
                    throw new FormatException("Unsupported plist element: " + e.Name.LocalName);
            }
        }
    }
}
