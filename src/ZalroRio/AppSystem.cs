/*
 * Plugs the application into ChatSystem. It creates AppPortal instances under the fixed name
 * "ZalroRio", takes the current identity from ChatProvider.Instance, sends mail through SmtpMail
 * using settings read on each send, and writes exceptions to the error console.
 */
using System;
using System.Configuration;
using System.Web.Mail;

namespace ZalroRio
{
	/// <summary>
	/// The application's chat system: one portal, mail through the SMTP host "ZalroRio.SmtpServer"
	/// (port "ZalroRio.SmtpPort") from and to "ZalroRio.DefaultMailAddress", errors to stderr.
	/// </summary>
	public class AppSystem : ChatSystem
	{
		protected override ChatPortal CreatePortalInstance(string name)
		{
			return new AppPortal(name);
		}

		public override string GetCurrentPortalName()
		{
			return "ZalroRio";
		}

		public override string DefaultMailAddress
		{
			get { return ConfigurationSettings.AppSettings["ZalroRio.DefaultMailAddress"]; }
		}

		public override void SendMail(MailMessage msg)
		{
			// A missing or empty sender becomes DefaultMailAddress, which is itself null when that
			// setting is absent.
			if (msg.From == null || msg.From == "")
			{
				msg.From = DefaultMailAddress;
			}
			string port = ConfigurationSettings.AppSettings["ZalroRio.SmtpPort"];
			if (port != null && port != "")
			{
				msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserverport"] = port;
			}
			// SmtpMail.SmtpServer is static, so each send sets the server for the whole process
			// just before sending.
			SmtpMail.SmtpServer = ConfigurationSettings.AppSettings["ZalroRio.SmtpServer"];
			SmtpMail.Send(msg);
		}

		public override ChatIdentity GetCurrentIdentity()
		{
			return ChatProvider.Instance.GetLogonIdentity();
		}

		public override void LogException(Exception error)
		{
			Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + error);
		}
	}
}
