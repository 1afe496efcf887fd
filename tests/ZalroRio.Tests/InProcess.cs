using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Configuration;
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
					string app = Path.Combine(Path.GetTempPath(), "zalrorio-inprocess-" + Guid.NewGuid().ToString("N"));
					string data = Path.Combine(app, "data");
					CopyDirectory(Path.Combine(RepoRoot, "web/LorriVex_Client/ZalroRio"), data);
					ChatSystem.PhysicalDataDirectory = data;
					// Mono's System.Web, once used, answers every configuration read (AppSettings too) from
					// the web application's web.config; it is made here from App.config with the ports moved.
					string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
					config = Regex.Replace(config, @"127\.0\.0\.1,\d+", "127.0.0.1," + (14331 + Ports.Offset));
					config = Regex.Replace(config, "(ZalroRio.SmtpPort\" value=\")\\d+", "${1}" + (2526 + Ports.Offset));
					File.WriteAllText(Path.Combine(app, "web.config"), config);
					AppDomain.CurrentDomain.SetData(".appPath", app + "/");
					AppDomain.CurrentDomain.SetData(".appVPath", "/");
					AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
					WebConfigurationManager.GetSection("system.web/authentication");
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
