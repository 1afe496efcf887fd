namespace ZalroRio
{
	/// <summary>
	/// Represents a chat rule that defines how chat lobbies and users behave.
	/// </summary>
	public interface IChatRule
	{
		//readonly
		int RuleId { get; }

		//writable
		string Category
        {
            get;
            set;
        }
		/// <summary>
		/// A disabled rule is kept in storage but takes no part in rule processing.
		/// </summary>
		bool Disabled
        {
            get;
            set;
        }
		string Expression
        {
            get;
            set;
        }
		string Mode
        {
            get;
            set;
        }
		/// <summary>
		/// Sort sets the order in which rules are evaluated or listed.
		/// </summary>
		int Sort
        {
            get;
            set;
        }
		
		
	}
}
