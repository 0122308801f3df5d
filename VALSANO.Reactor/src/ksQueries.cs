namespace VALSANO.Reactor
{
	/// <summary>
	/// Represents results for causes where ksQueryParams.MaxHits > 1.
	/// By default, only the closest overlap result is returned.
	/// </summary>
	public struct ksOverlapResult
	{
		public ksICollider QueryCollider;
		public ksIEntity Entity;
		public ksICollider Collider;
	}

	public interface ksIQueryHitResult
	{
		ksIEntity Entity { get; set; }
		ksICollider Collider { get; set; }
		ksVector3 Point { get; set; }
		ksVector3 Normal { get; set; }
		float Distance { get; set; }

		bool IsValid { get; }
		bool IsInitialOverlap { get; }
	}

	public delegate void ksAsyncResultHandler(ksAsyncResult asyncResult);
	public delegate void ksAsyncResultHandler<T>(ksAsyncResult<T> asyncResult) where T : class;

	public interface ksIEntityQueryColliderFilter
	{
		bool Filter(ksICollider queryCollider, ksOverlapParams args);
	}

	/// <summary>
	/// Filter callback for processing all query objects.
	/// </summary>
	public interface ksIQueryFilter
	{
		/// <summary>
		/// Filters comparison between queryCollider and hitCollider.
		/// </summary>
		/// <param name="queryCollider">Query collider.</param>
		/// <param name="hitCollider">Hit collider.</param>
		/// <param name="resultType">Is the filter being checked for a nearest, multiple, or any result?</param>
		/// <param name="args">Overlap parameters for the query</param>
		/// <returns>Returns a ksQueryHitTypes value that resolves the preferred type for the query.</returns>
		ksQueryHitTypes Filter(ksICollider queryCollider, ksICollider hitCollider, ksQueryResultTypes resultType, ksBaseQueryParams args);
	}
}
