/*
 * Holds a user's stored profile as returned by GetUserInfo and saved by UpdateUserInfo; IsStored
 * and UserId are read-only, and the rest is writable.
 */
namespace ZalroRio
{
	/// <summary>
	/// Represents a stored user info.
	/// </summary>
	public interface IChatUserInfo
	{
		//Is Stored?
		bool IsStored { get;}

		//readonly
		string UserId { get;}

		//writable
		string UserName
        {
            get;
            set;
        }
		string DisplayName
        {
            get;
            set;
        }
		string Description
        {
            get;
            set;
        }
		string BuildinIgnores
        {
            get;
            set;
        }
		string BuildinContacts
        {
            get; 
            set;
        }

		/// <summary>
		/// The server, public and private tiers each have a per-name get and set pair and, further
		/// down, a whole-string property; the interface states no link between the two forms.
		/// </summary>
		string GetServerProperty(string name);
		void SetServerProperty(string name, string value);

		string GetPublicProperty(string name);
		void SetPublicProperty(string name, string value);

		string GetPrivateProperty(string name);
		void SetPrivateProperty(string name, string value);

		string ServerProperties
        {
            get;
            set;
        }
		string PublicProperties
        {
            get;  
            set;
        }
		string PrivateProperties
        {
            get;
            set;
        }
		
		
	}
}
