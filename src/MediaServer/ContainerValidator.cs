/*
 * Chooses, by media server model name, an object that decides which browse container IDs are
 * allowed and returns stored container info. A static constructor registers a default that allows
 * everything under "*". It also creates one instance for each ContainerValidator attribute found
 * on types in the assembly. FromServer looks up the server's ModelName and falls back to "*". The
 * attributed subclass reads a container list from an XML resource when it is built and checks IDs
 * against that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Xml;
using UPNPAVTOOLKITlib;

namespace MediaController.MediaServer
{
    class ContainerValidator
    {
        private static readonly Dictionary<String, ContainerValidator> RegisteredValidators = new Dictionary<string,ContainerValidator>();

        static ContainerValidator()
        {
            // You always have the option to be dumb, and access all containers!
            RegisteredValidators.Add("*", new ContainerValidator());

            // Every type in the assembly is scanned, including those without the attribute.
            Type[] types = typeof(ContainerValidator).Assembly.GetTypes();

            // Now build the set of Validators
            foreach (Type t in types)
            {
                Object[] attributes = t.GetCustomAttributes(typeof(ContainerValidatorAttribute), true);
                // GetCustomAttributes returns an empty array when there are none, so the inner
                // loop simply does nothing.
                if (attributes != null)
                {
                    foreach (ContainerValidatorAttribute fmt in attributes)
                    {
                        // Each ModelString must be unique and must not be "*", because Add throws
                        // on a duplicate key inside the static constructor. A class with two
                        // attributes gets two separate instances, and each one loads the XML.
                        RegisteredValidators.Add(fmt.ModelString, Activator.CreateInstance(t) as ContainerValidator);
                    }
                }
            }
        }

        public static ContainerValidator FromServer(IUPnPDevice server)
        {
            // Exact, case-sensitive match on the model name.
            if (RegisteredValidators.ContainsKey(server.ModelName))
                return RegisteredValidators[server.ModelName];

            return RegisteredValidators["*"];
        }

        /// <summary>
        /// The default allows every ID and returns an empty ContainerInfo.
        /// </summary>
        public virtual bool IsValid(string id)
        {
            return true;
        }

        public virtual ContainerInfo GetContainer(string id)
        {
            return new ContainerInfo();
        }
    }

    [ContainerValidator(ModelString="Windows Media Connect")]
    [ContainerValidator(ModelString="Windows Media Player Sharing")]
    class WmpContainerValidator : ContainerValidator
    {
        /// <summary>
        /// Filled once by the constructor and only read afterwards.
        /// </summary>
        private List<ContainerInfo> ValidContainers = new List<ContainerInfo>();

        public WmpContainerValidator()
        {
            LoadSettings();
        }

        // We load the list of valid containers.
        private void LoadSettings()
        {
            XmlReader reader = null;
            try
            {
                // Load the Resource file.
                System.Windows.Resources.StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/MediaController;component/Resources/Containers.xml"));
                XmlTextReader textReader = new XmlTextReader(info.Stream);
                // With no resolver, external entity or DTD references in the resource are not
                // fetched.
                textReader.XmlResolver = null;
                reader = textReader;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "Container":
                                // Missing attributes become an empty string or false through the
                                // helpers below.
                                ValidContainers.Add(new ContainerInfo
                                {
                                    ID = GetStringVal(reader, "ID"),
                                    Name = GetStringVal(reader, "Name"),
                                    IsAlbum = GetBoolVal(reader, "IsAlbum"),
                                    IsTop = GetBoolVal(reader, "IsTop"),
                                    SearchKey = GetStringVal(reader, "SearchKey"),
                                });
                                break;
                        }
                    }
                }
            }
            finally
            {
                // The reader is closed even if parsing throws; the exception still reaches the
                // constructor.
                if (reader != null)
                    reader.Close();
            }
        }

        private bool GetBoolVal(XmlReader reader, string id)
        {
            bool result;
            // TryParse accepts "true" or "false" in any case; values such as "1" or "yes" give
            // false.
            if (Boolean.TryParse(GetStringVal(reader, id), out result))
                return result;
            return false;
        }

        private string GetStringVal(XmlReader reader, string id)
        {
            string result = reader.GetAttribute(id);
            if (result == null)
                return String.Empty;

            return result;
        }

        public override bool IsValid(string id)
        {
            // All those which are subcontainer are allowed
            if (id.Length > 4)
                return true;

            return ValidContainers.Exists(c => c.ID.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        public override ContainerInfo GetContainer(string id)
        {
            // SingleOrDefault throws if two entries share an ID when case is ignored.
            ContainerInfo container = ValidContainers.SingleOrDefault(c => c.ID.Equals(id, StringComparison.OrdinalIgnoreCase));

            if (container == null)
                return new ContainerInfo();

            return container;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public class ContainerValidatorAttribute : Attribute
    {
        /// <summary>
        /// The registration key that is matched against the server's ModelName.
        /// </summary>
        public string ModelString = String.Empty;
        public string ModelSubstring = String.Empty;
    }
}
