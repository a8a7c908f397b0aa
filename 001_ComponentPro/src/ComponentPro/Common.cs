namespace ComponentPro
{
	/// <summary>
	/// Describes options.
	/// </summary>
	public enum OptionValue
	{
		/// <summary>
		/// Similar to True, but it's indirectly influenced by other factors.
		/// Actual value depends on context where it's used, but usually it
		/// means that it's True by default, but might be False under some conditions.
		/// You can refer to the option's documentation to learn what exactly "auto"
		/// does.
		/// </summary>
		Auto = 0 ,

		/// <summary>
		/// Enabled.
		/// </summary>
		Yes = 1 ,

		/// <summary>
		/// Disabled.
		/// </summary>
		No = 2 ,
	} ;

	/// <summary>
	/// Represents the method that handles the completion of an extended asynchronous operation.
	/// </summary>
	/// <param name="sender">The object from which the event is sent.</param>
	/// <param name="e">The event data holding the result of the operation.</param>
	public delegate void ExtendedAsyncCompletedEventHandler<TResult> ( object sender , ExtendedAsyncCompletedEventArgs<TResult> e ) ;

	/// <summary>
	/// Describes what items to keep and remove.
	/// </summary>
	public enum IncludeMode
	{
		/// <summary>
		/// Specifies all items should be kept.
		/// </summary>
		Include = 0 ,

		/// <summary>
		/// Specifies all items should be dropped.
		/// </summary>
		Exclude = 1 ,
	} ;

	/// <summary>
	/// Describes sorting order.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Includes the order conditions that can be applied to sorting items.
	/// </para>
	/// </remarks>
	public enum SortingOrder
	{
		/// <summary>
		/// Sorting order starting with the smallest item.
		/// </summary>
		Ascending = 0 ,

		/// <summary>
		/// Sorting order starting with the largest item.
		/// </summary>
		Descending = 1 ,
	} ;
}
