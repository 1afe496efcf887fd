using System;
using System.Collections;
using System.Data;

namespace ZalroRio
{
	/// <summary>
	/// The texts of one culture; GetString gives null for an unknown name.
	/// </summary>
	public abstract class Strings
	{
		public abstract string GetString(string name);

		public string MsgExceededMaxLen
		{
			get { return GetString("MsgExceededMaxLen"); }
		}

		public string WordExceededMaxLen
		{
			get { return GetString("WordExceededMaxLen"); }
		}

		public string MsgMessageContainsBadWord
		{
			get { return GetString("MsgMessageContainsBadWord"); }
		}
	}

	/// <summary>
	/// Built by ChatSystem.GetStrings from its table (culture, name, value), where en-us texts
	/// are stored under the empty culture: a name missing in the culture falls back to en-us.
	/// </summary>
	public class StringsContainer : Strings
	{
		Hashtable _strings = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public StringsContainer(string culture, DataTable table)
		{
			culture = culture.ToLower();
			if (culture == "en-us")
				culture = "";
			foreach (DataRow row in table.Rows)
			{
				string c = (string)row["culture"];
				if (c == culture || (c == "" && !_strings.Contains(row["name"])))
					_strings[row["name"]] = row["value"];
			}
		}

		public override string GetString(string name)
		{
			return (string)_strings[name];
		}
	}
}
