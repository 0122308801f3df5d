/*
 * Holds the scripts attached to one parent in order and runs their lifecycle. Attaching sets the
 * script's parent and list and calls Attached, then also Initialize if the list has already been
 * initialized; InitializeAll runs Initialize on each current script and marks the list
 * initialized. Detach calls Detached before removing the script, and a script that reattaches
 * itself to the same list during that callback stays in place. Because callbacks may attach or
 * detach scripts, the list and attached flag are checked again after each callback. Callback
 * exceptions go to ksExceptionHandler and don't stop the operation.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
   /// <summary>
   /// A generic list of scripts. The scripts can be separated from a parent template type in order to apply behavior abstractly
   /// </summary>
   /// <typeparam name="Parent">The type of the object the scripts are attached to</typeparam>
   /// <typeparam name="Script">The templated base class of every script type in the list</typeparam>
   public class ksScriptList<Parent, Script> : IEnumerable<Script> where Parent : class where Script : ksScript<Parent, Script>
   {
      private Parent m_parent;
      private bool m_initialized;
      private ksLinkedList<Script> m_scripts = new ksLinkedList<Script>();
      /// <summary>
      /// False only while DetachAll runs with allowAttachingScripts false; Attach then returns
      /// without doing anything.
      /// </summary>
      private bool m_canAttach = true;

      #region Public Properties
      public bool Initialized { get { return m_initialized; } internal set { m_initialized = value; } }
      public int Count { get { return m_scripts.Count; } }
      public Script this[int index]
      {
         get
         {
            return m_scripts[index];
         }
      }
      #endregion

      internal ksScriptList(Parent parent)
      {
         m_parent = parent;
      }

      public IEnumerator<Script> GetEnumerator()
      {
         return m_scripts.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      /// <summary>
      /// Appends at the end of the list.
      /// </summary>
      public void Attach(Script script)
      {
         this.Attach(script, false);
      }

      internal void Attach(Script script, bool nextIndex)
      {
         // Must be careful with our explicit parent set
         if (!m_canAttach || script.IsAttached && script.Scripts == this)
            return;

         // This means the script must be detached from it's current list
         if (script.IsAttached)
         {
            // This runs the old list's Detached callback; if that callback reattached the script,
            // it stays where it is and this attach is abandoned.
            script.Scripts.Detach(script);
            if (script.IsAttached)
               return;
         }

         // Check for index insert
         if (script.Scripts != this)
         {
            // Initialize this instance
            ((ksScript<Parent, Script>.IInternals)script).Parent = m_parent;
            script.Scripts = this;
            if (nextIndex)
            {
               m_scripts.InsertNext(script);
               m_scripts.Next();
            }
            else
               m_scripts.Add(script);
         }

         // Notify
         script.IsAttached = true;
         try
         {
            script.Attached();
         }
         catch (Exception e)
         {
            ksExceptionHandler.Handle("Exception caught while calling script Attached.", e);
         }

         // Attached may detach the script, we need to be sure this has the right idea
         if (m_initialized && script.Scripts == this)
         {
            // If we're initialized already, initialize this bastard
            try
            {
               script.Initialize();
            }
            catch (Exception e)
            {
               ksExceptionHandler.Handle("Exception caught while calling script Initialize.", e);
            }
         }
      }

      /// <summary>
      /// Returns false for null, for a script that isn't attached, and for a script attached to
      /// another list, since IndexOf then gives -1.
      /// </summary>
      public bool Detach(Script script)
      {
         // Ensure we're allowed to detach the script
         if (script == null || !script.IsAttached)
            return false;

         // Ensure we have this script and cache its index
         int index = m_scripts.IndexOf(script);
         if (index == -1)
            return false;
         
         // Raise event
         script.IsAttached = false;
         try
         {
            script.Detached();
         }
         catch (Exception e)
         {
            ksExceptionHandler.Handle("Exception caught while calling script Detached.", e);
         }
         // If detached is false we can detach normally
         if (!script.IsAttached)
         {
            ((ksScript<Parent, Script>.IInternals)script).Parent = default(Parent);
            script.Scripts = null;
         }
         else if (script.Scripts == this) // Otherwise, we check to ensure it isn't in any list instance and do nothing since it was reattached to the same list
            return true;

         // Now remove for real if this was detached normally
         if (m_scripts.Count > index && m_scripts[index] == script)
            m_scripts.RemoveAt(index);
         else
            m_scripts.Remove(script);
         return true;
      }

      /// <summary>
      /// Detachs a script from this script list
      /// </summary>
      /// <typeparam name="T">The type of the script to detach</typeparam>
      /// <returns>The instance of the detached script.</returns>
      public T Detach<T>() where T : class
      {
         // No way to detach unless it's attached
         T result = this.Get<T>();
         if (result != null)
            this.Detach(result as Script);
         return result;
      }

      /// <summary>
      /// Detachs all scripts with the given type, allowing or disallowing scripts attaching in callback
      /// </summary>
      /// <typeparam name="T">The script type to detach</typeparam>
      /// <param name="allowAttachingScripts">Whether or not to allow script attaching</param>
      public void DetachAll<T>(bool allowAttachingScripts = false) where T : class
      {
         // No way to detach unless it's attached
         List<T> castList = new List<T>();
         foreach (Script instance in m_scripts)
         {
            T cast = instance as T;
            if (cast != null)
               castList.Add(cast);
         }

         m_canAttach = allowAttachingScripts;
         foreach (T script in castList)
            this.Detach(script as Script);
         m_canAttach = true;
      }

      /// <summary>
      /// Detachs all scripts in the list, allowing/disallowing scripts attaching from callback events
      /// </summary>
      /// <param name="allowAttachingScripts">Whether or not to allow script attaching</param>
      public void DetachAll(bool allowAttachingScripts = false)
      {
         // Each script present at the start is tried once, so scripts reattaching themselves can't
         // loop forever and don't keep the remaining scripts from being detached.
         List<Script> scripts = new List<Script>();
         foreach (Script instance in m_scripts)
            scripts.Add(instance);
         m_canAttach = allowAttachingScripts;
         foreach (Script script in scripts)
            this.Detach(script);
         m_canAttach = true;
      }

      /// <summary>
      /// Gets a script if it's attached to this list
      /// </summary>
      /// <typeparam name="T">The type of the script to get</typeparam>
      /// <returns>The script instance if found, otherwise null</returns>
      public T Get<T>() where T : class
      {
         // We want the first of it's type
         foreach (Script script in m_scripts)
         {
            T result = script as T;
            if (result != null)
               return result;
         }
         return null;
      }

      /// <summary>
      /// Gets all scripts in the list with the given type
      /// </summary>
      /// <typeparam name="T">The script type to get</typeparam>
      /// <returns>A list of script instances of the given type, which may be empty</returns>
      public List<T> GetAll<T>() where T : class
      {
         // Builds a new list on each call; it is empty when nothing matches.
         List<T> castList = new List<T>();
         foreach (Script script in m_scripts)
         {
            T result = script as T;
            if (result != null)
               castList.Add(result);
         }
         return castList;
      }

      /// <summary>
      /// Calling this again initializes every script again; there is no guard against a second
      /// call.
      /// </summary>
      internal void InitializeAll()
      {
         // Initialize all
         foreach (Script script in m_scripts)
         {
            try
            {
               script.Initialize();
            }
            catch (Exception e)
            {
               ksExceptionHandler.Handle("Exception caught while calling script Initialize.", e);
            }
         }
         // The flag is set only after the loop, so Attach calls made inside these Initialize
         // callbacks don't run Initialize themselves.
         m_initialized = true;
      }
   }
}
