/*
 * The same helpers for 2D transforms. Directions come from ksVector2.FromRadians with a length
 * argument of 1, at angles offset from the rotation. ToWorld and ToLocal scale, rotate and
 * translate in mirrored order, and the transform is only read.
 */
namespace VALSANO.Reactor
{
    /// <summary>
    /// ksReadOnlyTransfom extensions provide useful transform translations from its
    /// 2D local-space to world-space without altering the underlying transform.  No
    /// side effects are incurred since ksReadOnlyTransform2D objects only allow read-only access
    /// to their transform.
    /// </summary>
    public static class ksReadOnlyTransform2DExtension
    {
        /// <summary>
        /// Get the forward vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector2 Forward(this ksIReadOnlyTransform2D transform)
        {
            // Forward uses RotationRadians itself; the other directions add a fixed offset to it.
            return ksVector2.FromRadians(transform.RotationRadians, 1f);
        }

        /// <summary>
        /// Get the left vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector2 Left(this ksIReadOnlyTransform2D transform)
        {
            // 1.5707964f is π/2 as a float, so Left is Forward turned a quarter turn in the
            // positive angle direction.
            return ksVector2.FromRadians(transform.RotationRadians + 1.5707964f, 1f);
        }

        /// <summary>
        /// Get the right vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector2 Right(this ksIReadOnlyTransform2D transform)
        {
            // Subtracting π/2 turns the other way, so Right points opposite to Left.
            return ksVector2.FromRadians(transform.RotationRadians - 1.5707964f, 1f);
        }

        /// <summary>
        /// Get the backwards vector of the transform.
        /// </summary>
        /// <returns></returns>
        public static ksVector2 Backwards(this ksIReadOnlyTransform2D transform)
        {
            // 3.1415927f is π, a half turn, which points opposite to Forward.
            return ksVector2.FromRadians(transform.RotationRadians + 3.1415927f, 1f);
        }

        /// <summary>
        /// Convert a position from local-space to world-space.
        /// </summary>
        /// <param name="localPosition">The position to convert to world-space.</param>
        /// <returns></returns>
        public static ksVector2 ToWorld(this ksIReadOnlyTransform2D transform, ksVector2 localPosition)
        {
            // Rotates by Rotation, not RotationRadians: scale first, then rotate, then translate.
            return (ksVector2.Rotate(ksVector2.Scale(localPosition, transform.Scale), transform.Rotation) + transform.Position);
        }

        /// <summary>
        /// Convert a position from world-space to local-space.
        /// </summary>
        /// <param name="worldPosition">The position to convert to local-space.</param>
        /// <returns></returns>
        public static ksVector2 ToLocal(this ksIReadOnlyTransform2D transform, ksVector2 worldPosition)
        {
            // Inverse of ToWorld: move back by the position, rotate by the negated rotation, then
            // scale by the reciprocal of Scale.
            return ksVector2.Scale(ksVector2.Rotate(worldPosition - transform.Position, -transform.Rotation), 1f / transform.Scale);

        }
    }

}
