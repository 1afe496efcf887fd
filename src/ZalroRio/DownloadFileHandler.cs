/*
 * Sends a saved send-file as a download. The query's date and guid locate date/guid.licx under the
 * configured folder, and the query's file name only sets the reply's MIME type and download name.
 */
using System;
using System.IO;
using System.Web;
using System.Configuration;

namespace ZalroRio
{
	/// <summary>
	/// DownloadFile.ashx?date=..&amp;guid=..&amp;filename=..: the file of a send-file link, saved as
	/// date/guid.licx under "ZalroRio.SendFile.Directory" (~/ZalroRioSendFiles when not set).
	/// </summary>
	public class DownloadFileHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			// Only the canonical text of the parsed date and guid reaches the path; a missing or
			// malformed value throws instead of giving 404.
			string date = DateTime.ParseExact(context.Request.QueryString["date"], "yyyy-MM-dd", null).ToString("yyyy-MM-dd");
			string guid = new Guid(context.Request.QueryString["guid"]).ToString();
			string filename = Path.GetFileName(context.Request.QueryString["filename"]);

			string folder = ConfigurationSettings.AppSettings["ZalroRio.SendFile.Directory"];
			if (folder == null || folder.Length == 0)
				folder = "~/ZalroRioSendFiles";

			string path = folder + "/" + date + "/" + guid + ".licx";
			// A folder starting with ~/ or / is virtual and is mapped; any other folder is used as
			// a disk path.
			if (path.StartsWith("~/") || path.StartsWith("/"))
				path = context.Server.MapPath(ChatWebUtility.ProcessWebPath(context, null, path));
			else
				path = path.Replace('/', '\\');

			if (!File.Exists(path))
				throw new HttpException(404, "File not found");

			context.Response.ContentType = MimeTypes.GetMimeType(filename);
			context.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(filename));
			context.Response.WriteFile(path);
		}
	}
}
