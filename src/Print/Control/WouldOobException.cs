using System;
using DallaNo.Print.Commands;

namespace DallaNo.Print
{
	/// <summary>
	/// A move whose target is beyond the soft limits; thrown before anything is sent.
	/// </summary>
	class WouldOobException : ApplicationException
	{
		public WouldOobException(eMoveAxis axis, int um)
			: base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The {0} axis can't move to {1} mm, that's beyond its limits", axis, um / 1000.0)) { }
	}
}
