namespace Microsoft.Xna.Framework
{
	public enum ContainmentType
	{
		/// <summary>
		/// Values are explicit, so casts to and from int stay fixed.
		/// </summary>
		Disjoint = 0,
		Contains = 1,
		Intersects = 2,
	}

	public enum PlaneIntersectionType
	{
		Front = 0,
		Back = 1,
		Intersecting = 2,
	}
}
