/*
 * Holds a constant string used as the default message title.
 */
namespace DallaNo
{
	static class str
	{
		public const string messageDefaultTitle = "DallaNo";
	}
}
