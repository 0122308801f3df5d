using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A factory that allows clients to Create a player controller for a given type easily, since Player Controllers on client and server must be compatible.
    /// </summary>
    public class ksPlayerControllerFactory
    {
        /// <summary>
        /// Registers all subclasses of the `ksPlayerController` class from the given assembly. These controllers will be created later by `Create()`.
        /// </summary>
        /// <param name="assembly">The assembly to search. Can be from another dynamically linked library or from the active project.</param>
        public void RegisterFromAssembly(Assembly assembly)
        {
            // Only subclasses of ksPlayerController are picked up. Abstract ones, or ones without
            // a public parameterless constructor, are skipped.
            foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ksPlayerController))
                && !type.IsAbstract && type.GetConstructor(System.Type.EmptyTypes) != null))
            {
                Register(type);
            }
        }

        /// <summary>
        /// Register a type of player controller
        /// </summary>
        /// <param name="type">The class object</param>
        /// <returns>True if the class was successfully registered. A controller already registered with the same type is replaced.</returns>
        public bool Register(System.Type type)
        {
            // A prototype is built just to read its Type, and is then thrown away.
            ksPlayerController prototype = System.Activator.CreateInstance(type) as ksPlayerController;
            if (prototype == null)
            {
                ksLog.Warning(this, "Unable to create instance of " + type + " to register");
                return false;
            }

            // Type 0 is reserved for the server controller and Create returns null for it, so it
            // cannot be registered.
            if (prototype.Type == 0)
            {
                ksLog.Warning(this, "Unable to register controller with type 0. Type 0 is reserved.");
                return false;
            }

            if (m_typeMap.ContainsKey(prototype.Type))
            {
                ksLog.Warning(this, "Another controller is already registered with type " + prototype.Type + ". The first one will be removed.");
            }

            // A later registration under the same Type replaces the earlier one.
            m_typeMap[prototype.Type] = type;

            return true;
        }

        /// <summary>
        /// Use if you write your own controller, so that it has a unique type
        /// </summary>
        /// <returns>Returns an integer that isn't already used by a registered player controller type.</returns>
        public uint NextUnusedType()
        {
            // Returns the lowest free id from 1 upward. Example: with 1, 2 and 4 registered, this
            // returns 3.
            uint type = 1;
            while (m_typeMap.ContainsKey(type))
            {
                ++type;
            }

            return type;
        }

        internal ksPlayerController Create(uint type)
        {
            // Don't create a server controller
            if (type == 0)
            {
                return null;
            }

            // Controller not registered
            if (!m_typeMap.ContainsKey(type))
            {
                ksLog.Warning(this, "No player controller found with type " + type + ". Did you register your player controllers?");
                return null;
            }

            // Create a new instance of the controller
            ksPlayerController controller = System.Activator.CreateInstance(m_typeMap[type]) as ksPlayerController;
            if (controller == null)
            {
                ksLog.Warning(this, "Unable to create player controller of type " + type);
            }
            return controller;
        }

        #region Fields

        /// <summary>
        /// Map between registered player controller type and class
        /// </summary>
        private Dictionary<uint, System.Type> m_typeMap = new Dictionary<uint, System.Type>();

        #endregion
    }
}
