/*
 * Builds the module's settings from a config section, layering a child section over its parent.
 * The parent's values are copied first; then the section's enable attribute overrides the flag,
 * and its Url children add case-insensitive regex patterns to the inherited ones. GetConfig reads
 * the result by section name.
 */
using System.Configuration;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;


namespace ZalroRio.Configuration
{
	/// <summary>
	/// Handles the creation of the configuration.
	/// </summary>
	public class SectionHandler : IConfigurationSectionHandler
	{
		public SectionHandler()
		{
		}
		
		/// <summary>
		/// Construct a configuration based on the given parent Config and a ConfigSection element.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			// parent is null for the topmost section; the cast fails if it is anything other than
			// a Config.
			return new Config((Config)parent, section);
		}

	}


	public class Config
	{
		public static string ConfigSectionName
		{
			get
			{
				return "EasyHttpZipModule";
			}
		}
		public static string ConfigFileName
		{
			get
			{
				return "EasyHttpZipModule.config";
			}
		}

		/// <summary>
		/// Returns the configuration for this application.
		/// </summary>
		public static Config GetConfig()
		{
			return (Config)ConfigurationSettings.GetConfig(ConfigSectionName);
		}


		bool _Enable = true;
		Regex[] _UrlPatterns = new Regex[0];


		public Config(Config parent, XmlNode section)
		{
			if (parent != null)
				CopyFrom(parent);

			if (section != null)
				ReadFrom((XmlElement)section);
		}
		private void CopyFrom(Config src)
		{
			_Enable = src._Enable;
			// Clone copies the array, so the child and parent don't share one array instance.
			_UrlPatterns = (Regex[])src._UrlPatterns.Clone();
		}

		private void ReadFrom(XmlElement config)
		{
			string enable = config.GetAttribute("enable");
			// An empty or missing attribute keeps the inherited value; any text bool.Parse
			// rejects, such as "yes", throws.
			if (enable != "")
				_Enable = bool.Parse(enable);

            XmlNodeList urlElementsList = config.SelectNodes("Url");
            if (urlElementsList.Count > 0)
            {
                // Starting from the inherited patterns means a child section only adds to them and
                // never removes one; for example, a parent with 2 patterns and a section with 1
                // Url element gives 3.
                ArrayList urlList = new ArrayList(_UrlPatterns);

                foreach (XmlElement node in urlElementsList)
                {
                    string pattern = node.GetAttribute("pattern");
                    if (pattern == "")
                        throw new ConfigurationException("Missing attribute @pattern", node);

                    Regex r = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                    urlList.Add(r);
                }
                _UrlPatterns = (Regex[])urlList.ToArray(typeof(Regex));
            }
		}


		public bool Enable
		{
			get { return _Enable; }
		}

		public Regex[] UrlPatterns
		{
			get { return _UrlPatterns; }
		}
	}

}
