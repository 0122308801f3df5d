/*
 * Refers to a loaded asset by id and path and holds the static loader that every asset and script
 * shares. Only the id and path are tagged for cloning, so a clone has IsPrefab false and its
 * finalizer unloads nothing. An instance marked as a prefab asks the loader to unload it when it
 * is garbage-collected.
 */
using System;
using UnityEngine;

namespace VALSANO.Reactor
{
   public class ksScriptAsset
   {
      private static ksBaseAssetLoader m_assets;
      [ksCloneable]
      private uint m_assetId;
      [ksCloneable]
      private string m_path;
      private bool m_isPrefab;

      #region Public Properties
      public static ksBaseAssetLoader Assets { get { return m_assets; } set { if (value != null) m_assets = value; } }
      public uint AssetId { get { return m_assetId; } internal set { m_assetId = value; } }
      public string AssetPath { get { return m_path; } internal set { m_path = value; } }
      public bool IsPrefab { get { return m_isPrefab; } internal set { m_isPrefab = value; } }
      public string AssetName
      {
         get
         {
            if (m_path == null)
               return null;
            // Returns the text after the last slash, e.g. "ui/icons/sword" gives "sword".
            int index = m_path.LastIndexOf('/');
            if (index >= 0)
               return m_path.Substring(index + 1);
            return m_path;
         }
      }
      #endregion

      ~ksScriptAsset()
      {
         if (IsPrefab && Assets != null)
            Assets.Unload(this);
      }

      public virtual ksScriptAsset Clone()
      {
         return ksReflectionUtils.Clone(this);
      }
   }
}
