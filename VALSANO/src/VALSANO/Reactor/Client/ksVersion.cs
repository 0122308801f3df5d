/*
 * Represents a four-part version number (major, minor, revision, build) that can be built from
 * numbers or parsed from a string, printed, compared and hashed. FromString starts from a zeroed
 * value and fills its fields through Parse, so any part the string leaves out stays zero. Equality
 * and ordering compare the four fields in order, and the other operators are derived from == and
 * <. The static Current holds one process-wide version that callers can read or replace.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>The backend and client library component for representing a version number.</summary>
    public struct ksVersion
    {
        /// <summary>Stores the version that the running library was built to.</summary>
        private static ksVersion m_current;
        /// <summary>The version that the running library was built to.</summary>
        public static ksVersion Current
        {
            get { return m_current; }
            set { m_current = value; }
        }

        private uint m_major;
        public uint Major { get { return m_major; } }
        private uint m_minor;
        public uint Minor { get { return m_minor; } }
        private uint m_revision;
        public uint Revision { get { return m_revision; } }
        private uint m_build;
        public uint Build { get { return m_build; } }

        public ksVersion(uint major, uint minor, uint revision, uint build)
        {
            m_major = major;
            m_minor = minor;
            m_revision = revision;
            m_build = build;
        }

        public static ksVersion FromString(string versionString)
        {
            ksVersion version = new ksVersion();
            version.Parse(versionString);
            return version;
        }

        private void Parse(string versionString)
        {
            // A null string leaves every field at zero instead of throwing.
            if (versionString == null)
                return;
            
            // '.' and '-' are treated alike, so "1.2.3-4" and "1-2" both parse; "1.2" gives 1, 2,
            // 0, 0.
            string[] versionNumbers = versionString.Split(new char[] {'.', '-'});
            if (versionNumbers.Length > 4)
                throw CreateException(versionString);
            else if (versionNumbers.Length < 1)
                return;

            // Each part is written straight into its field. An empty or non-numeric part throws,
            // and so does an empty string, because Split returns one empty element for it.
            if (!uint.TryParse(versionNumbers[0], out m_major))
                throw CreateException(versionString);
            else if (versionNumbers.Length < 2)
                return;
            if (!uint.TryParse(versionNumbers[1], out m_minor))
                throw CreateException(versionString);
            else if (versionNumbers.Length < 3)
                return;
            if (!uint.TryParse(versionNumbers[2], out m_revision))
                throw CreateException(versionString);
            else if (versionNumbers.Length < 4)
                return;
            if (!uint.TryParse(versionNumbers[3], out m_build))
                throw CreateException(versionString);
        }

        private ArgumentException CreateException(string version)
        {
            return new ArgumentException("Invalid version string " + version, "version");
        }

        public override String ToString()
        {
            // All four parts are always printed, with '-' before the build; "1.2" prints as
            // "1.2.0-0", which Parse reads back to the same value.
            return m_major.ToString() + "." + m_minor.ToString() + "." + m_revision.ToString() + "-" + m_build.ToString();
        }

        // equality
        public static bool operator == (ksVersion lhs, ksVersion rhs)
        {
            return  lhs.Major == rhs.Major && 
                    lhs.Minor == rhs.Minor &&
                    lhs.Revision == rhs.Revision &&
                    lhs.Build == rhs.Build;
        }

        // inequality
        public static bool operator != (ksVersion lhs, ksVersion rhs)
        {
            return !(lhs == rhs);
        }

        // less than
        public static bool operator < (ksVersion lhs, ksVersion rhs)
        {
            // Fields are compared lexicographically from Major down, so 1.2.9-0 < 1.3.0-0 because
            // Minor decides before Revision is looked at.
            if (lhs.Major < rhs.Major)
                return true;
            else if (lhs.Major > rhs.Major)
                return false;

            if (lhs.Minor < rhs.Minor)
                return true;
            else if (lhs.Minor > rhs.Minor)
                return false;

            if (lhs.Revision < rhs.Revision)
                return true;
            else if (lhs.Revision > rhs.Revision)
                return false;

            if (lhs.Build < rhs.Build)
                return true;

            return false;
        }

        // less than or equal
        public static bool operator <= (ksVersion lhs, ksVersion rhs)
        {
            return lhs == rhs || lhs < rhs;
        }

        // greater than
        public static bool operator > (ksVersion lhs, ksVersion rhs)
        {
            // Defined as the negation of <=, so equal versions are not greater.
            return !(lhs <= rhs);
        }

        // greater than or equal
        public static bool operator >= (ksVersion lhs, ksVersion rhs)
        {
            return !(lhs < rhs);
        }

        public override Boolean Equals(Object obj)
        {
            // A null or a value of another type is not a ksVersion, so this returns false.
            return (obj is ksVersion) && (this == (ksVersion)obj);
        }

        public bool Equals(ksVersion other)
        {
            return this == other;
        }

        public override int GetHashCode()
        {
            // Combines the fields as ((major*7+minor)*7+revision)*7+build in unchecked int
            // arithmetic; 1.2.3-4 gives 466. Equal versions always hash alike, matching ==.
            int hashCode = (int)m_major;

            hashCode *= 7;
            hashCode += (int)m_minor;

            hashCode *= 7;
            hashCode += (int)m_revision;

            hashCode *= 7;
            hashCode += (int)m_build;

            return hashCode;
        }
    }
}
