namespace ZalroRio
{
	/// <summary>
	/// Represents processes that use an IChatDataProvider. This interface is also designed for multi-threading methods.
	/// </summary>
	public interface IAsyncDataHandler
	{
		/// <summary>
		/// Implementations may be called from worker threads, so they should not rely on caller
		/// thread state.
		/// </summary>
		void Process(IChatDataProvider provider);
	}

}
