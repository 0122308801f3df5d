/*
 * Result of one sweep hit. A default value has IsValid false and, since its Distance is 0,
 * IsInitialOverlap true, so check IsValid first.
 */
namespace VALSANO.Reactor
{
	public struct ksSweepResult : ksIQueryHitResult
	{
		public ksICollider QueryCollider { get; set; }
		public ksIEntity Entity { get; set; }
		public ksICollider Collider { get; set; }
		public ksVector3 Point { get; set; }
		public ksVector3 Normal { get; set; }
		public float Distance { get; set; }
		public bool IsValid			{ get { return Entity != null; } }
		public bool IsInitialOverlap { get { return Distance <= 0; } }
	}
}
