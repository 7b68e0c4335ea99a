/*
 * Runs the supplied action on Dispose, so a using block can undo a temporary change.
 */
using System;

namespace DallaNo
{
	class ActionOnDispose : IDisposable
	{
		private readonly Action m_action;
		public ActionOnDispose( Action act ) { m_action = act; }

		void IDisposable.Dispose() { m_action(); }
	}
}
