// Stand-in for the maker's ElredorEPLibrary, which no registry serves. It holds only what
// StartProcess calls: the shared instance, and Initialize, which loads the facility configuration.
using System.Xml;

namespace ElredorEPLibrary
{
    public class ConfigurationManager
    {
        private static readonly ConfigurationManager instance = new ConfigurationManager();

        public static ConfigurationManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Loads the configuration XML at the path. A missing or malformed file throws.
        /// </summary>
        public void Initialize(string configurationPath)
        {
            new XmlDocument().Load(configurationPath);
        }
    }
}
