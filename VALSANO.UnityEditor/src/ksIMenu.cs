/*
 * Content that a ksWindow hosts: its icon, close behaviour, open/close hooks and per-frame
 * drawing.
 */
using UnityEngine;

namespace VALSANO.Unity.Editor
{
    public interface ksIMenu
    {
        bool DestroyOnClose { get; }
        Texture Icon        { get; }

        void OnOpen(ksWindow window);
        void OnClose(ksWindow window);
        void Draw(ksWindow window);
    }
}
