namespace VALSANO.Reactor
{
    /// <summary>Result of a raycast intersection against a single shape.</summary>
    public struct ksRaycastResult : ksIQueryHitResult
    {
        /// <summary>The entity that was hit (or <c>null</c> if there was nothing).</summary>
        public ksIEntity Entity { get; set; }

        /// <summary>The collider that was hit (or <c>null</c> if there was nothing).</summary>
        public ksICollider Collider { get; set; }

        /// <summary>The point in world space where the ray hit (or <see cref="ksVector3.Zero"/> if there was nothing).</summary>
        public ksVector3 Point { get; set; }

        /// <summary>The normal of the ray intersection (or <see cref="ksVector3.Zero"/> if there was nothing).</summary>
        public ksVector3 Normal { get; set; }

        /// <summary>The distance from the ray origin (or <c>0</c> if there was nothing).</summary>
        public float Distance { get; set; }

        /// <summary>Returns <c>true</c> if this result is valid.</summary>
        public bool IsValid { get { return Entity != null; } }

        /// <summary>Returns <c>true</c> if the result was caused by an initial overlap with the ray's origin. The <see cref="Normal"/> will not be valid in this case.</summary>
        public bool IsInitialOverlap { get { return Distance <= 0; } }
    }
}
