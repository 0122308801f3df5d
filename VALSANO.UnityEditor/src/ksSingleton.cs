using UnityEngine;
using VALSANO.Reactor;



namespace VALSANO.Unity.Editor
{
    // This class provides a singleton base class for classes that need to be singletons.
    public class ksSingleton<T> : ScriptableObject where T : ScriptableObject
    {
         // Gets the instance of the singleton.
        private static T m_instance;
        public static T Get()
        {
            if(m_instance == null)
                m_instance = CreateInstance<T>();

            return m_instance;
        }



        // Flags used to create standard (non-singleton) instances.
        private static bool m_createNonSingletonInstance = false;
        private bool m_isNonSingletonInstance = false;



        private void OnEnable()
        {
            // Create sets this static flag around CreateInstance because OnEnable runs
            // synchronously inside it. That lets this object be marked as non-singleton before any
            // registration.
            if(m_createNonSingletonInstance)
            {
                // Create a standard instance of the singleton
                m_isNonSingletonInstance = true;
                // HideAndDontSave keeps the object out of scenes and saved assets, so it survives
                // scene changes and is never serialized.
                hideFlags = HideFlags.HideAndDontSave;
                Initialize();
            }
            else if(m_isNonSingletonInstance)
            {
                // If this is a standard instance of a singleton, delete it as soon as it is enabled.
                // This happens when a prefab instance asset is created.
                DestroyImmediate(this);
            }
            else if(m_instance == null)
            {
                // This is the first instance of this singleton, create a singleton instance
                hideFlags = HideFlags.HideAndDontSave;
                m_instance = this as T;
                Initialize();
            }
            else
            {
                ksLog.Warning(this, "Destroying "+typeof(T)+" because a singleton instance already exists.");

                // Only one instance of this singleton is allowed
                DestroyImmediate(this);
            }
        }



        protected virtual void Initialize() {}



        // Creates a standard instance of the singleton.
        public static T Create()
        {
            // The flag must be cleared afterwards, or every later instance, including the
            // singleton, would be treated as non-singleton.
            m_createNonSingletonInstance = true;
            T obj = CreateInstance<T>();
            m_createNonSingletonInstance = false;
            return obj;
        }
    }
}
