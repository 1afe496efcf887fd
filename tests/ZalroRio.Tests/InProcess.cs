using System;
using System.IO;
using ZalroRio;

/// <summary>
/// The program as its web host starts it (Global.asax), in this process: AppSystem with its
/// AppPortal on the stand-in of 127.0.0.1:14331 (tests/run.sh starts it), data directory a copy of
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
