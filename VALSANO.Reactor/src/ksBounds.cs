using System;

#if UNITY_2017_1_OR_NEWER
using UnityEngine;
#endif

namespace VALSANO.Reactor
{
    public struct ksBounds : IEquatable<ksBounds>
    {
        private ksVector3 m_min;
        private ksVector3 m_max;

        public ksBounds(ksVector3 min, ksVector3 max)
        {
            m_min = ksVector3.Min(min, max);
            m_max = ksVector3.Max(min, max);
        }

        public ksVector3 Min
        {
            get { return m_min; }
            set
            {
                m_min = value;
                m_max = ksVector3.Max(m_min, m_max);
            }
        }

        public ksVector3 Max
        {
            get { return m_max; }
            set
            {
                m_max = value;
                m_min = ksVector3.Min(m_min, m_max);
            }
        }

        public ksVector3 Size
        {
            get { return m_max - m_min; }
            set
            {
                ksVector3 c = Center;
                ksVector3 extents = value.Abs() * 0.5f;
                m_min = c - extents;
                m_max = c + extents;
            }
        }

        public ksVector3 Center
        {
            get { return (m_min + m_max) * 0.5f; }
            set
            {
                ksVector3 e = Size * 0.5f;
                m_min = value - e;
                m_max = value + e;
            }
        }

        public bool IsEmpty
        {
            get
            {
                ksVector3 size = Size;

                return (size.X <= 0 || size.Y <= 0 || size.Z <= 0);
            }
        }

        public bool Contains(ksVector3 point)
        {
            return point.X >= m_min.X && point.X <= m_max.X
                && point.Y >= m_min.Y && point.Y <= m_max.Y
                && point.Z >= m_min.Z && point.Z <= m_max.Z;
        }

        public bool Contains(ksBounds bounds)
        {
            return Contains(bounds.m_min) && Contains(bounds.Max);
        }

        public bool Intersects(ksBounds bounds)
        {
            return bounds.Min.X <= m_max.X && bounds.Max.X >= m_min.X
                && bounds.Min.Y <= m_max.Y && bounds.Max.Y >= m_min.Y
                && bounds.Min.Z <= m_max.Z && bounds.Max.Z >= m_min.Z;
        }

        public void Encapsulate(ksVector3 point)
        {
            if (m_min.X > point.X)
                m_min.X = point.X;
            else if (m_max.X < point.X)
                m_max.X = point.X;

            if (m_min.Y > point.Y)
                m_min.Y = point.Y;
            else if (m_max.Y < point.Y)
                m_max.Y = point.Y;

            if (m_min.Z > point.Z)
                m_min.Z = point.Z;
            else if (m_max.Z < point.Z)
                m_max.Z = point.Z;
        }

        public void Encapsulate(ksBounds bounds)
        {
            Encapsulate(bounds.Min);
            Encapsulate(bounds.Max);
        }

        public static bool operator ==(ksBounds lhs, ksBounds rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(ksBounds lhs, ksBounds rhs)
        {
            return !lhs.Equals(rhs);
        }

        public bool Equals(ksBounds other)
        {
            return m_min == other.Min && m_max == other.Max;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ksBounds))
                return false;

            return this == (ksBounds)obj;
        }

        public override int GetHashCode()
        {
            return m_min.GetHashCode() * 7 + m_max.GetHashCode();
        }

        public override string ToString()
        {
            return m_min + " - " + m_max;
        }

#if UNITY_2017_1_OR_NEWER
        public static implicit operator Bounds(ksBounds value)
        {
            return new Bounds(value.Center, value.Size);
        }

        public static implicit operator ksBounds(Bounds value)
        {
            return new ksBounds(value.min, value.max);
        }

        public static bool operator ==(ksBounds lhs, Bounds rhs)
        {
            return lhs == (ksBounds)rhs;
        }

        public static bool operator ==(Bounds lhs, ksBounds rhs)
        {
            return lhs == (Bounds)rhs;
        }

        public static bool operator !=(ksBounds lhs, Bounds rhs)
        {
            return lhs != (ksBounds)rhs;
        }

        public static bool operator !=(Bounds lhs, ksBounds rhs)
        {
            return (ksBounds)lhs != rhs;
        }
#endif
    }
}
