/*
 * Extension methods that derive direction vectors and local/world conversions from a read-only
 * transform's position, rotation and scale. Each direction is a fixed axis vector multiplied by
 * the rotation. ToWorld and ToLocal apply scale, rotation and translation in opposite orders, so
 * one undoes the other. Nothing is written back to the transform.
 */
namespace VALSANO.Reactor
{
    /// <summary>
    /// ksReadOnlyTransfom extensions provide useful transform translations from its
    /// local-space to world-space without altering the underlying transform.  No
    /// side effects are incurred since ksReadOnlyTransform objects only allow read-only access
    /// to their transform.
    /// </summary>
    public static class ksReadOnlyTransformExtension
    {
        /// <summary>
        /// Get the forward vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Forward(this ksIReadOnlyTransform transform)
        {
            // All six direction methods follow this pattern, each with its own base vector from
            // ksVector3.
            return ksVector3.Forward * transform.Rotation;
        }

        /// <summary>
        /// Get the up vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Up(this ksIReadOnlyTransform transform)
        {
            return ksVector3.Up * transform.Rotation;
        }

        /// <summary>
        /// Get the right vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Right(this ksIReadOnlyTransform transform)
        {
            return ksVector3.Right * transform.Rotation;
        }

        /// <summary>
        /// Get the backwards vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Backwards(this ksIReadOnlyTransform transform)
        {
            return ksVector3.Backwards * transform.Rotation;
        }

        /// <summary>
        /// Get the down vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Down(this ksIReadOnlyTransform transform)
        {
            return ksVector3.Down * transform.Rotation;
        }

        /// <summary>
        /// Get the left vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector3 Left(this ksIReadOnlyTransform transform)
        {
            return ksVector3.Left * transform.Rotation;
        }

        /// <summary>
        /// Convert a position from local-space to world-space.
        /// </summary>
        /// <param name="localPosition">The position to convert to world-space.</param>
        /// <returns></returns>
        public static ksVector3 ToWorld(this ksIReadOnlyTransform transform, ksVector3 localPosition)
        {
            // Scale first, then rotate, then translate. Example with identity rotation, scale (2,
            // 2, 2) and position (5, 0, 0): local (1, 0, 0) becomes (2, 0, 0), then (7, 0, 0).
            return (ksVector3.Scale(localPosition, transform.Scale) * transform.Rotation) + transform.Position ;
        }

        /// <summary>
        /// Convert a position from world-space to local-space.
        /// </summary>
        /// <param name="worldPosition">The position to convert to local-space.</param>
        /// <returns></returns>
        public static ksVector3 ToLocal(this ksIReadOnlyTransform transform, ksVector3 worldPosition)
        {
            // Undoes ToWorld in reverse order: subtract the position, rotate by the inverse
            // rotation, then scale by 1f / transform.Scale. With the same transform, world (7, 0,
            // 0) gives (2, 0, 0) and then (1, 0, 0).
            return ksVector3.Scale((worldPosition - transform.Position) * transform.Rotation.Inverse(), 1f / transform.Scale);
        }
    }
}
