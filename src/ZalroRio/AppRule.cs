/*
 * Serializable record of one chat rule: an id, category, disabled flag, mode, expression and sort
 * value, each read and written unchanged through a property with no validation.
 */
using System;
using System.Web.SessionState;


namespace ZalroRio
{
	[Serializable()]
	public class AppRule : IChatRule
	{
		/// <summary>
		/// Until set, RuleId is -1, the text fields are empty strings rather than null, Sort is 0
		/// and Disabled is false.
		/// </summary>
		private int _ruleid=-1;
		private string _category="";
		private bool _disabled=false;
		private string _mode="";
		private string _expression="";
		private int _sort=0;
		public AppRule()
		{

		}

		#region IChatRule 成员

		public int RuleId
		{
			get
			{
				return _ruleid;
			}
			set
			{
				_ruleid = value;
			}
		}

		public string Category
		{
			get
			{
				return _category;
			}
			set
			{
				_category = value;
			}
		}

		public bool Disabled
		{
			get
			{
				return _disabled;
			}
			set
			{
				_disabled = value;
			}
		}

		public string Mode
		{
			get
			{
				return _mode;
			}
			set
			{
				_mode = value;
			}
		}

		public string Expression
		{
			get
			{
				return _expression;
			}
			set
			{
				_expression = value;
			}
		}

		public int Sort
		{
			get
			{
				return _sort;
			}
			set
			{
				_sort = value;
			}
		}

		#endregion
	}
}
