namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// An item of a collection that a widget can drag: the drag data carries InnerItem under each of
	/// its types, and also as text when ExposeAsText is true.
	/// </summary>
	public interface ICollectionItem
	{
		object InnerItem { get; }

		bool ExposeAsText { get; }
	}
}
