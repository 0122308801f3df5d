namespace VALSANO.Reactor.Client
{
	interface IMath<T>
	{
		/// <summary>
		/// Represents the identity point of a timeline or scale
		/// </summary>
		T Zero { get; }

		/// <summary>
		/// Adds two delta values to produce a vector value
		/// </summary>
		T Add(T lhs, T rhs);

		/// <summary>
		/// Subtracts two vector values to produce a delta value
		/// </summary>
		T Subtract(T lhs, T rhs);

		/// <summary>
		/// Multiplies a value by a scalar
		/// </summary>
		T Multiply(T value, float scalar);
	}

	/// <summary>
	/// ISpace defines an algebraic structure for a given set of objects and
	/// operations between those objects.
	/// 
	/// To simplify the verbosity of the notation used, as well as avoid an
	/// algebra Greek Letter war, Delta and Vector in this context refers to
	/// member objects of the SpaceSet, where Vectors are locations and
	/// Deltas are the difference between two different Vectors.  A good
	/// mental example is Permutations and Combinations, where a Vector is a
	/// single Combination of people, but a Delta is the permutation between
	/// two Combinations.
	/// </summary>
	interface ISpace<Vector, Delta>
	{
		/// <summary>
		/// Represents the identity point of a timeline or scale
		/// </summary>
		Delta Zero { get; }

		#region Operations
		/// <summary>
		/// Creates the next Vector in time after a specified ammount of change occured
		/// </summary>
		Vector Add(Vector lhs, Delta rhs);

		/// <summary>
		/// Creates a Delta that Adds to the current Vector to produce the target Vector
		/// </summary>
		Delta Subtract(Vector lhs, Vector rhs);

		/// <summary>
		/// Scalar multiplication between a Delta and a floating point scalar
		/// </summary>
		Delta Multiply(Delta lhs, float rhs);

		/// <summary>
		/// Adds two Deltas to produce a Delta that approximates the combined effect of the two Deltas.
		/// </summary>
		Delta AddDeltas(Delta lhs, Delta rhs);
		#endregion

		#region Helpers
		/// <summary>
		/// Returns a scalar of difference between two Deltas
		/// </summary>
		float Magnitude(Delta delta);

		/// <summary>
		/// Returns a number between 0 and 1 (inclusive) of how similar the two Deltas are.
		/// </summary>
		float CompareDeltas(Delta lhs, Delta rhs);
		#endregion

		bool AreEqual(Vector a, Vector b);
		bool IsZero(Delta delta);

		#region Interpolation
		/// <summary>
		/// Returns a point somewhere between A and B, where 0 == A and 1 == B
		/// </summary>
		Vector Interpolate(Vector from, Vector to, float t);

		/// <summary>
		/// Returns a point some distance in one direction to the destination.
		/// </summary>
		Vector MoveTowards(Vector start, Vector target, float distance);
		#endregion
	}
}

namespace VALSANO.Reactor.Client
{
	static class ISpaceExtensions
	{
		/// <summary>
		/// Gets the correction that leads from the target to the client value as a unit direction
		/// and a distance, so that target + direction * distance is the client value. Returns
		/// false when the two values are equal and there is nothing to correct.
		/// </summary>
		public static bool GetCorrection<Vector, Delta>(this ISpace<Vector, Delta> space, Vector clientValue, Vector target,
			out Delta direction, out float distance)
		{
			Delta delta = space.Subtract(clientValue, target);
			distance = space.Magnitude(delta);
			if (space.AreEqual(clientValue, target) || distance <= 0)
			{
				direction = space.Zero;
				distance = 0;
				return false;
			}
			direction = space.Multiply(delta, 1.0f / distance);
			return true;
		}
	}
}
