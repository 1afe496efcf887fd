using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// Contains important properties that link users with current instance(location) in the portal.
	/// </summary>
	public interface IChatPortalInfo
	{
		//readonly
		string PortalName { get; }

		//writable
		string GetProperty(string name);
		/// <summary>
		/// Property names and values are plain strings; LoadProperties returns them as a
		/// name-to-value table.
		/// </summary>
		void SetProperty(string name, string value);

		Hashtable LoadProperties();

	}
}
