using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using ZalroRio;

/// <summary>
/// Where tests/run.sh starts the program: every port moved by ZALRORIO_TEST_OFFSET (0), so that
/// several checkouts can run their tests at once.
/// </summary>
static class Ports
{
	public static readonly int Offset = int.Parse(Environment.GetEnvironmentVariable("ZALRORIO_TEST_OFFSET") ?? "0");

	/// <summary>
	/// The program on 8080, the cluster server on 8090 and its client on 8091.
	/// </summary>
	public static string Url(int port, string path)
	{
		return "http://127.0.0.1:" + (port + Offset) + "/" + path;
	}
}

/// <summary>
/// The program as its web host starts it (Global.asax), in this process: AppSystem with its
/// AppPortal on the stand-in of 127.0.0.1:14331 (tests/run.sh starts it; SMTP to 2526), data directory a copy of
/// web/LorriVex_Client/ZalroRio. There is no HttpContext, so the chat places check no licence.
/// </summary>
static class InProcess
{
	static readonly object gate = new object();

	public static ChatPortal Portal
	{
		get
		{
			lock (gate)
			{
				if (!ChatSystem.HasStarted)
				{
					string data = Path.Combine(Path.GetTempPath(), "zalrorio-inprocess-" + Guid.NewGuid().ToString("N"));
					CopyDirectory(Path.Combine(RepoRoot, "web/LorriVex_Client/ZalroRio"), data);
					ChatSystem.PhysicalDataDirectory = data;
					// On Mono, System.Web's config system takes over at the first HttpUtility call and then reads appSettings
					// from a web.config this process lacks; it is put in place here and its one collection filled from App.config.
					ExeConfigurationFileMap map = new ExeConfigurationFileMap();
					map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
					KeyValueConfigurationCollection own = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
					NameValueCollection settings = (NameValueCollection)System.Web.Configuration.WebConfigurationManager.GetSection("appSettings");
					typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
					foreach (string key in own.AllKeys)
						settings[key] = own[key].Value;
					settings["ZalroRio.ConnectionString"] = settings["ZalroRio.ConnectionString"].Replace("14331", (14331 + Ports.Offset).ToString());
					settings["ZalroRio.SmtpPort"] = (2526 + Ports.Offset).ToString();
					ChatSystem.Start(new AppSystem());
				}
			}
			return ChatSystem.Instance.GetCurrentPortal();
		}
	}

	public static string RepoRoot
	{
		get
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "ZalroRio.csproj")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return dir;
		}
	}

	static void CopyDirectory(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string f in Directory.GetFiles(from))
		{
			File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
		}
		foreach (string d in Directory.GetDirectories(from))
		{
			CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)));
		}
	}
}
