using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using Xunit.Abstractions;
using Xunit.Sdk;
using ZalroRio;

[assembly: Xunit.TestFramework("TestStart", "ZalroRio.Tests")]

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

	/// <summary>
	/// Mono's System.Web, once used, serves all configuration (appSettings, Forms users) from the
	/// hosted application's web.config: before any test runs (TestStart), the test settings go
	/// there, ports moved, with the data directory beside them.
	/// </summary>
	public static void Prepare()
	{
		string app = Path.Combine(Path.GetTempPath(), "zalrorio-inprocess-" + Guid.NewGuid().ToString("N"));
		string data = Path.Combine(app, "LorriVex_Client/ZalroRio");
		CopyDirectory(Path.Combine(RepoRoot, "web/LorriVex_Client/ZalroRio"), data);
		ChatSystem.PhysicalDataDirectory = data;
		string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
		File.WriteAllText(Path.Combine(app, "web.config"), config.Replace("14331", (14331 + Ports.Offset).ToString()).Replace("\"2526\"", "\"" + (2526 + Ports.Offset) + "\""));
		AppDomain.CurrentDomain.SetData(".appPath", app + "/");
		AppDomain.CurrentDomain.SetData(".appVPath", "/");
		AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
		WebConfigurationManager.GetSection("appSettings");
	}

	public static ChatPortal Portal
	{
		get
		{
			lock (gate)
			{
				if (!ChatSystem.HasStarted)
				{
					ChatSystem.Start(new AppSystem());
				}
			}
			return ChatSystem.Instance.GetCurrentPortal();
		}
	}

	/// <summary>
	/// Runs call with HttpContext.Current a request for path (query) by the logged-on Forms user
	/// (none when null), as the web host would; returns what it wrote to the response.
	/// </summary>
	public static string InRequest(string path, string query, string user, Action<HttpContext> call)
	{
		StringWriter body = new StringWriter();
		HttpContext context = new HttpContext(new HttpRequest(path, "http://127.0.0.1/" + path, query), new HttpResponse(body));
		if (user != null)
		{
			context.User = new GenericPrincipal(new GenericIdentity(user, "Forms"), new string[0]);
		}
		HttpContext.Current = context;
		try
		{
			call(context);
		}
		finally
		{
			HttpContext.Current = null;
		}
		return body.ToString();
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

/// <summary>
/// Made by xunit before any test runs.
/// </summary>
public class TestStart : XunitTestFramework
{
	public TestStart(IMessageSink sink) : base(sink)
	{
		InProcess.Prepare();
	}
}
