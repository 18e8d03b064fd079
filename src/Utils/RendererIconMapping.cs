using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Xml;

namespace MediaController.Utils
{
    /// <summary>
    /// Represents renderer icon mapping class.
    /// </summary>
    public class RendererIconMapping
    {
        static BitmapImage defaultImage;
        static List<RendererIcon> Mappings;

        /// <summary>
        /// Mappings load once, on first use, and need a running WPF Application to resolve the pack
        /// URIs.
        /// </summary>
        static RendererIconMapping()
        {
            Mappings = new List<RendererIcon>();
            LoadSettings();
        }

        private static void LoadSettings()
        {
            XmlReader xmlReader = null;
            // The built-in default is set before the try, so a missing or broken mapping file
            // still leaves an icon.
            defaultImage = new BitmapImage(new Uri("pack://application:,,,/MediaController;component/Resources/TV_Icon.png"));
            try
            {
                StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/MediaController;component/Resources/RendererIconMapping.xml"));
                XmlTextReader textReader = new XmlTextReader(info.Stream);
                // With no resolver, external DTDs and entities in the mapping file are not
                // fetched.
                textReader.XmlResolver = null;
                xmlReader = textReader;
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "Renderers":
                                // The root's defaultIcon replaces the built-in default. If the
                                // attribute is absent, the Uri constructor throws and the
                                // remaining entries are not read.
                                defaultImage = new BitmapImage(new Uri(xmlReader.GetAttribute("defaultIcon")));
                                break;
                            case "Renderer":
                                Mappings.Add(
                                    new RendererIcon()
                                    {
                                        ModelName = xmlReader.GetAttribute("modelName"),
                                        ModelNumber = xmlReader.GetAttribute("modelNumber"),
                                        Icon = xmlReader.GetAttribute("icon")
                                    }
                                );
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged, and mappings read before the failure are kept.
                FileLogger.Instance.Log(LogLevel.DEBUG, ex);
            }
            finally
            {
                if (xmlReader != null)
                    xmlReader.Close();
            }
        }

        /// <summary>
        /// get mapped image for specified model.
        /// If not found, default one is returned.
        /// </summary>
        /// <param name="modelName">target model name</param>
        /// <param name="modelNumber">target model number</param>
        /// <returns>mapped image</returns>
        public static BitmapImage GetImage(string modelName, string modelNumber)
        {
            // Entries are tried in file order; the first whose model name and model number both
            // match wins.
            foreach (RendererIcon rm in Mappings.FindAll(rm => MatchString(modelName, rm.ModelName)))
            {
                if (MatchString(modelNumber, rm.ModelNumber))
                {
                    return new BitmapImage(new Uri(rm.Icon));
                }
            }
            
            return defaultImage;
        }

        /// <summary>
        /// Returns if specified text matched specified pattern string.
        /// Pattern string supports '.', '*' and '?'.
        /// '.' is matched vs Any one character.
        /// '*' is matched vs Any string.
        /// '?' is matched vs Any one character.
        /// All other characters are checked as normal string comparison.
        /// </summary>
        /// <param name="s">target text</param>
        /// <param name="pattern">pattern string to be tested</param>
        private static bool MatchString(string s, string pattern)
        {
            // Backslashes are escaped first, so the backslashes added by the following
            // replacements are not doubled.
            pattern = pattern.Replace("\\", @"\\");
            pattern = pattern.Replace("(",@"\(");
            pattern = pattern.Replace(")",@"\)");
            // Other regex characters such as '.', '+' and '[' keep their regex meaning. The match
            // is anchored at both ends, so "BDP-*" becomes "^BDP-.*$" and does not match "XBDP-S1".
            pattern = pattern.Replace("*", ".*");
            pattern = pattern.Replace("?", ".");
            return Regex.IsMatch(s, "^" + pattern + "$", RegexOptions.IgnoreCase);
        }
    }
}
