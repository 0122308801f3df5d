using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor.Client {
    /// <summary>
    /// Specifies when and how timestamp interpolation should occur for a piece of
    /// replicated data.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi )]
    [Serializable]
    public struct ksPredictionBehaviour {

        public enum Types {
            // no operation
            NONE,
            // linearly interpolate to a floating point value
            LINEAR_FLOAT,
            // linearly interpolate to a Vector2 value
            LINEAR_VECTOR2,
            // linearly interpolate to a Vector3 value
            LINEAR_VECTOR3,
            // linearly interpolate to a Color value
            LINEAR_COLOR,
            // linearly interpolate to a floating point value that wraps to within the range min to max, inclusive
            WRAP_FLOAT,
            // interpolate to a Vector2 value using spherical interpolation
            SPHERICAL_VECTOR2,
            // interpolate to a Vector3 value using spherical interpolation (Calculations performed by UnityEngine.Quaternion)
            SPHERICAL_VECTOR3,
            // interpolate to a quaternion value using spherical interpolation (Calculations performed by UnityEngine.Quaternion)
            QUATERNION,
            // user-defined interpolation handled on the client
            CLIENT
        }

        /// <summary>
        /// The defaults give NONE and the widest float range. Min and Max only affect WRAP_FLOAT.
        /// </summary>
        public ksPredictionBehaviour(Types type = Types.NONE, float min = float.MinValue, float max = float.MaxValue) {
            Type = type;
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Min and Max take part in equality only for WRAP_FLOAT. For every other type they are
        /// ignored, so two LINEAR_FLOAT values with different ranges compare equal.
        /// </summary>
        public static bool operator ==(ksPredictionBehaviour lhs, ksPredictionBehaviour rhs) {
            if (lhs.Type != rhs.Type) {
                return false;
            }

            if (lhs.Type == Types.WRAP_FLOAT && (lhs.Min != rhs.Min || lhs.Max != rhs.Max)) {
                return false;
            }

            return true;
        }

        public static bool operator !=(ksPredictionBehaviour lhs, ksPredictionBehaviour rhs) {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj) {
            // Null or a value of any other type is never equal.
            if (!(obj is ksPredictionBehaviour)) {
                return false;
            }

            return (ksPredictionBehaviour)obj == this;
        }

        /// <summary>
        /// Follows the equality rule: Min and Max are mixed in only for WRAP_FLOAT, so values that
        /// compare equal always hash equal.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = Type.GetHashCode();

            if (Type == Types.WRAP_FLOAT) {
                hashCode *= 7;
                hashCode += Min.GetHashCode();
                hashCode *= 7;
                hashCode += Max.GetHashCode();
            }

            return hashCode;
        }

        public float Min;
        public float Max;
        public Types Type;
    }
}
