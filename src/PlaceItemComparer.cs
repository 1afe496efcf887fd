using System;
using System.Collections;
using ZalroRio;

/// <summary>
/// Compares ChatPortalDataItem objects by their time.
/// </summary>
internal class PlaceItemComparer : IComparer
{
	private int m_iOrder;  

	/// <summary>
	/// Creates the comparer. 1 sorts in ascending order,
	/// -1 sorts in descending order.
	/// </summary>
	/// <param name="order"></param>
	public PlaceItemComparer(int order){
		m_iOrder = order;
	}


	/// <summary>
	///  Comparer sorting in ascending order.
	/// </summary>
	public static IComparer SortByTimeAsc{get{return new PlaceItemComparer(1);}}
	/// <summary>
	///  Comparer sorting in descending order.
	/// </summary>
	public static IComparer SortByTimeDesc{get{return new PlaceItemComparer(-1);}}


	#region IComparer

	/// <summary>
	/// Compares two items by their time.
	/// </summary>
	/// <param name="x"></param>
	/// <param name="y"></param>
	/// <returns></returns>
	public int Compare(object x, object y)
	{
		return m_iOrder * ((ChatPortalDataItem)x).ObjectTime.CompareTo(((ChatPortalDataItem)y).ObjectTime);
	}

	#endregion

}
