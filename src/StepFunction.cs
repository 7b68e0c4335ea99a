/*
 * A piecewise-constant function over integer x built from keyed steps. For each key, x below the
 * key takes the key's left value and x at or above it takes the right value; the function is the
 * sum over all keys.
 */
using System;
using System.Collections.Generic;

namespace DallaNo
{
	class StepFunction
	{
		private struct sStep
		{
			public sStep( double left, double right ) { this.left = left; this.right = right; }
			public double left;
			public double right;
		}
		readonly SortedDictionary<int, sStep> func = new SortedDictionary<int, sStep>();	// key is the cutoff, with -1 to indicate below-zero

		public StepFunction()
		{
		}
		private void addStepImpl( int key, double left, double right )
		{
			sStep val;
			// Steps on a key that already exists are added to that key's values.
			if (func.TryGetValue(key, out val))
			{
				val.left += left;
				val.right += right;
			}
			else
				val = new sStep(left, right);
			func[key] = val;
		}
		public void addStep( int key, double left, double right )
		{
			if (left<0 || right<0)
				throw new ArgumentOutOfRangeException();
			addStepImpl(key, left, right);
		}
		/// <summary>
		/// Adds val on [first, first+count), skipping addStep's negative check; first 5 and count 3
		/// give val at 5 to 7 and zero elsewhere.
		/// </summary>
		public void addSquare( Interop.sLayersRange range, double val )
		{
			addStepImpl(range.first, 0, val);
			addStepImpl(range.first + range.count, 0, -val);
		}
		public double valueAt( int x )
		{
			var sum = 0.0;
			foreach (var kvp in func)
			{
				if (x < kvp.Key)
					sum += kvp.Value.left;
				else
					sum += kvp.Value.right;
			}
			return sum;
		}
		/// <summary>
		/// Yields (length, value) runs over 0..nValues-1 and starts a new run at each key inside
		/// that range. For a square on 5 to 7 with nValues 10, it yields (5,0), (3,val) and (2,0).
		/// </summary>
		public IEnumerable<Tuple<int, double>> ranges( int nValues )
		{
			var sum = valueAt(0);
			int left = 0;

			foreach (var kvp in func)
			{
				if (kvp.Key > left)
				{
					if (kvp.Key >= nValues)
						break;

					var thisKey = kvp.Key;
					yield return Tuple.Create(thisKey-left, sum);
					left = thisKey;
					sum = valueAt(thisKey);
				}
			}
			if (left < nValues)
				yield return Tuple.Create(nValues - left, sum);
		}
	}
}
