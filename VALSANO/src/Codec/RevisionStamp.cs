/*
 * Holds a revision as an Id with a major and minor number; ToString prints only "major.minor", and
 * HasSameIdAndMajor compares Id and Major and ignores Minor.
 */
namespace Codec
{
    internal struct RevisionStamp
    {
        public const uint Initial = 1;
        public uint Id;
        public ushort Major;
        public ushort Minor;
        public RevisionStamp(uint id, ushort major, ushort minor)
        {
            Id = id;
            Minor = minor;
            Major = major;
        }

        public override string ToString()
        {
            return Major.ToString() + "." + Minor.ToString();
        }

        public bool HasSameIdAndMajor(RevisionStamp rhs)
        {
            return Id == rhs.Id && Major == rhs.Major;
        }
    }
}
