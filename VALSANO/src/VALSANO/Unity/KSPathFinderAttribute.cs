/*
 * Unity property attribute holding DirOnly, Title and Relative for a serialized field; the
 * constructor sets all three, Relative defaulting to false.
 */
using VALSANO.Reactor;
using UnityEngine;

namespace VALSANO.Unity
{
    public class ksPathFinderAttribute : PropertyAttribute
    {
        public bool Relative = false;
        public bool DirOnly = true;
        public string Title = "";

        public ksPathFinderAttribute(bool dirOnly, string title, bool relative = false)
        {
            DirOnly = dirOnly;
            Title = title;
            Relative = relative;
        }
    }
}
