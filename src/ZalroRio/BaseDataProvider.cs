using System;

namespace ZalroRio
{
	/// <summary>
	/// The data provider of the application: AppPortal creates one of the three by configuration.
	/// </summary>
	public interface IAppDataProvider : IChatDataProvider
	{
	}

	public abstract class BaseDataProvider
	{
		/// <summary>
		/// Every client message is logged as a CTSMESSAGE event; the chat texts among them are
		/// already kept by LogMessage, so these events are not stored.
		/// </summary>
		protected virtual bool SkipEvent(ChatPlace place, ChatIdentity user, string category)
		{
			return category == "CTSMESSAGE";
		}
	}
}
