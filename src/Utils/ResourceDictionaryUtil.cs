/*
 * Loads the embedded resource MediaController.Resources.Strings.xaml once, when the class is first
 * used, and maps each root child's x:Key attribute to that element's text. Resources then returns
 * that same dictionary on every call.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace MediaController.Utils
{
    /// <summary>
    /// The named UI strings of Resources/Strings.xaml, read as plain XML so that no WPF is needed.
    /// </summary>
    public static class ResourceDictionaryUtil
    {
        static readonly Dictionary<string, string> resources = Load();

        public static Dictionary<string, string> Resources
        {
            get { return resources; }
        }

        private static Dictionary<string, string> Load()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var strings = new Dictionary<string, string>();
            using (var stream = typeof(ResourceDictionaryUtil).Assembly.GetManifestResourceStream("MediaController.Resources.Strings.xaml"))
            {
                foreach (XElement e in XDocument.Load(stream).Root.Elements())
                {
                    // A later element with the same key replaces an earlier one.
                    strings[(string)e.Attribute(x + "Key")] = e.Value;
                }
            }
            return strings;
        }
    }
}
