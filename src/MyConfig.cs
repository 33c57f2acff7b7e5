using System;
using System.IO;
using System.Xml;

namespace TimeSync
{
    /// <summary>
    /// Settings read from an XML file whose root holds one element per key, e.g. &lt;Time&gt;5&lt;/Time&gt;.
    /// A relative file name is taken from the program's own folder, not the current one.
    /// </summary>
    class MyConfig
    {
        private XmlDocument document = new XmlDocument();

        public MyConfig(string fileName)
        {
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
        }

        /// <summary>
        /// Returns the text held under the key, or "notexist" where the file holds none.
        /// </summary>
        public string Get(string key)
        {
            XmlElement element = document.DocumentElement[key];
            return element == null ? "notexist" : element.InnerText.Trim();
        }
    }
}
