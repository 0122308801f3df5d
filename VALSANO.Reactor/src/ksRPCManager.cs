/*
 * Keeps one registry per attribute type that maps an RPC id to a declaring type and then to the
 * set of cached handler methods. Registration scans types, optionally only subclasses of given
 * base types, which must be set before the first handler is registered. It keeps the instance
 * methods that carry exactly this attribute type, together with each method's thread flag.
 * InvokeRPC looks up the id and the exact target type, then runs every stored method whose thread
 * flag matches the caller's. The nested RPC class maps the received ksMultiType values onto a
 * method's parameters, passing the sender first when asked and gathering a ksMultiType[] parameter
 * from the leftover values.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
   /// <summary>
   /// Inside this class, Attribute is the type parameter, not System.Attribute.
   /// </summary>
   public class ksRPCManager<Attribute> where Attribute : ksRPCAttribute
   {
      /// <summary>
      /// Being a static field of a generic class, there is one instance for each closed attribute
      /// type, so registries for different attribute types don't mix.
      /// </summary>
      private static ksRPCManager<Attribute> m_instance = new ksRPCManager<Attribute>();
      /// <summary>
      /// Methods are stored under their declaring type, so a handler declared in a base class is
      /// filed under the base type and not under derived types.
      /// </summary>
      private Dictionary<uint, Dictionary<Type, HashSet<RPC>>> m_handlers = new Dictionary<uint, Dictionary<Type, HashSet<RPC>>>();
      private HashSet<Type> m_registeredTypes = new HashSet<Type>();
      private HashSet<RuntimeMethodHandle> m_registeredMethods = new HashSet<RuntimeMethodHandle>();
      /// <summary>
      /// Null or empty means every type is accepted.
      /// </summary>
      private Type[] m_validSubclasses;

      #region Public Properties
      public static ksRPCManager<Attribute> Instance { get { return m_instance; } }
      #endregion

      public void SetValidSubclasses(params Type[] types)
      {
         // Once any handler exists the new list is ignored, since types already scanned would not
         // be checked against it.
         if (m_handlers.Count > 0)
         {
            // this is a warning instead of an exception because throwing exceptions in static initialization contexts can cause bizarre FileNotFoundExceptions in C#
            ksLog.Warning(this, "Subclasses must be set before registering RPCs.");
            return;
         }

         m_validSubclasses = types;
      }

      /// <summary>
      /// Joins the type names with commas, e.g. "ScriptA, ScriptB"; empty when no filter is set.
      /// </summary>
      private string PrintValidClasses()
      {
         string val = "";
         if (m_validSubclasses != null)
         {
            for (int i = 0; i < m_validSubclasses.Length; i++)
               val = val + (i > 0 ? ", " : "") + m_validSubclasses[i].Name;
         }
         return val;
      }

      public void RegisterAssemblyRPCs(Assembly assembly)
      {
         if (assembly == null)
            return;

         // Get all types in the assembly
         Type[] types = null;
         try
         {
            types = assembly.GetTypes();
         }
         catch (ReflectionTypeLoadException e)
         {
            // Types that failed to load are null in this array; RegisterTypeRPCs returns early for
            // null.
            types = e.Types;
         }

         // Find all valid methods in each
         for (int i = 0; i < types.Length; i++)
            RegisterTypeRPCs(types[i]);
      }

      public void RegisterTypeRPCs(Type type)
      {
         if (type == null)
            return;

         // Only register each type once
         if (!m_registeredTypes.Add(type))
            return;

         // Make sure it's the right type
         bool valid = true;
         if (m_validSubclasses != null && m_validSubclasses.Length > 0)
         {
            valid = false;
            for (int typeIndex = 0; typeIndex < m_validSubclasses.Length; typeIndex++)
            {
               // IsSubclassOf is strict: a listed base type itself doesn't pass, and neither does
               // a type that only implements a listed interface.
               if (type.IsSubclassOf(m_validSubclasses[typeIndex]))
               {
                  valid = true;
                  break;
               }
            }

            if (!valid)
               return;
         }

         // Gather all the methods that we want for the desired attribute
         var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
         for (int i = 0; i < methods.Length; i++)
         {
            // Inherited methods are also returned for derived types; only scan each method once
            if (!m_registeredMethods.Add(methods[i].MethodHandle))
               continue;

            // Get the actual object to cast to give us our attribute later
            Attribute[] attributes = (Attribute[])methods[i].GetCustomAttributes(typeof(Attribute), false);
            for (int k = 0; k < attributes.Length; k++)
            {
               // Exact type match, no subclasses allowed
               if (attributes[k].GetType() == typeof(Attribute))
                  RegisterRPC(attributes[k].Id, attributes[k].ExecuteOnMainThread, methods[i]);
            }
         }
      }

      /// <summary>
      /// Creates the id and type levels on demand before adding the method.
      /// </summary>
      public void RegisterRPC(uint id, bool executeOnMainThread, MethodInfo method)
      {
         // Get our id list to parse methods for
         Dictionary<Type, HashSet<RPC>> typeToMethod = null;
         if (!m_handlers.TryGetValue(id, out typeToMethod))
         {
            typeToMethod = new Dictionary<Type, HashSet<RPC>>();
            m_handlers.Add(id, typeToMethod);
         }

         // Get our method call list for each type. It's called a delegate, but it's just a reference to a method with optional required arguments
         HashSet<RPC> methods = null;
         if (!typeToMethod.TryGetValue(method.DeclaringType, out methods))
         {
            methods = new HashSet<RPC>();
            typeToMethod.Add(method.DeclaringType, methods);
         }

         // RPC doesn't override equality, so registering the same method twice stores two entries
         // and it runs twice per call.
         methods.Add(new RPC(id, executeOnMainThread, method));
      }

      public bool HasRegisteredRPC(uint id)
      {
         // Make sure they're valid
         return m_handlers.ContainsKey(id);
      }

      /// <summary>
      /// Returns true once the id and type are found, even when no method matched the thread flag
      /// or a method was skipped for bad arguments. Exceptions thrown by a handler propagate to the
      /// caller.
      /// </summary>
      public bool InvokeRPC<T>(uint id, object target, Type targetType, T source, ksMultiType[] args, bool executeOnMainThread = true)
      {
         // Make sure they're valid
         if (target == null)
            return false;

         // Make sure we have a record of the id and type, if not it's not an error
         Dictionary<Type, HashSet<RPC>> typeToMethod = null;
         if (!m_handlers.TryGetValue(id, out typeToMethod))
            return false;
         HashSet<RPC> methods = null;
         // Exact type match: a target whose handlers are declared on a base type must be looked up
         // with that base type.
         if (!typeToMethod.TryGetValue(targetType, out methods))
            return false;

         foreach (RPC rpc in methods)
         {
            // Only invoke on the correct thread
            if (rpc.ExecuteOnMainThread == executeOnMainThread)
               rpc.Invoke(target, source, args);
         }

         return true;
      }

      /// <summary>
      /// This class helps to cache the method calls, including invoke type arguments
      /// </summary>
      class RPC
      {
         private uint m_id;
         private bool m_executeOnMainThread;
         private MethodInfo m_method;
         private Type[] m_invokeTypes;
         /// <summary>
         /// One argument array is allocated per method and refilled on every call, so values from
         /// an earlier call remain in slots that aren't overwritten.
         /// </summary>
         private object[] m_invokeArgs;

         #region Public Properties

         public bool ExecuteOnMainThread { get { return m_executeOnMainThread; } }
         #endregion

         public RPC(uint id, bool executeOnMainThread, MethodInfo method)
         {
            ParameterInfo[] parameters = method.GetParameters();
            m_id = id;
            m_executeOnMainThread = executeOnMainThread;
            m_method = method;
            m_invokeArgs = new object[parameters.Length];
            m_invokeTypes = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
               m_invokeTypes[i] = parameters[i].ParameterType;
         }

         public void Invoke<T>(object target, T source, ksMultiType[] args)
         {
            // Check for no argument method overload
            if (m_invokeTypes.Length == 0)
            {
               // The method still runs; the received values are ignored.
               if (args.Length != 0)
                  ksLog.Warning(this, "RPC " + m_id + " in script " + m_method.DeclaringType + " expects 0 arguments, but received " + args.Length + ". The arguments will be discarded.");

               // Don't protect with try, let the exception propagate to invoker
               m_method.Invoke(target, null);
               return;
            }

            // Get all the arguments needed
            int invokeIndex = 0; // Index in our declaring method's parameters
            int executeArgs = m_invokeTypes.Length; // Count of expected args
            // Only an exact type match counts; executeArgs then counts just the parameters filled
            // from args, with a ksMultiType[] parameter counted as one.
            if (m_invokeTypes[0] == typeof(T))
            {
               // For the first parameter requesting the source type, just send it
               m_invokeArgs[invokeIndex++] = source;
               executeArgs--;
            }
            // offset indexes args, while invokeIndex indexes the method's parameters.
            int offset = 0; // Offset in our well-known received arguments

            // Now we grab arguments for each invoke type
            while (invokeIndex < m_invokeTypes.Length)
            {
               var invokeType = m_invokeTypes[invokeIndex];
               if (invokeType == typeof(ksMultiType[]))
               {
                  // Calculate how many args we send
                  int count = args.Length - m_invokeTypes.Length + (invokeIndex - offset) + 1;
                  // When too few values arrive, the array parameter gets an empty array, and later
                  // parameters then hit the too-few-arguments check.
                  count = Math.Max(count, 0);
                  ksMultiType[] parsed = new ksMultiType[count];

                  // Just copy the remaining parameters to the return array
                  for (int i = 0; i < count; i++)
                     parsed[i] = args[offset + i];

                  // This method expects an extra argument since this is the last argument, so adjust the index
                  m_invokeArgs[invokeIndex] = parsed;
                  // One less than count, because the shared offset++ below adds the last one.
                  offset += count - 1;
               }
               else if (offset >= args.Length)
               {
                  // The method is not invoked when arguments are missing.
                  ksLog.Warning(this, "RPC " + m_id + " in script " + m_method.DeclaringType + " expects " + executeArgs + " arguments, but received " + args.Length);
                  return;
               }
               else if (!args[offset].TryGetValue(invokeType, out m_invokeArgs[invokeIndex]))
               {
                  ksLog.Warning(this, "RPC " + m_id + " in script " + m_method.DeclaringType + " has unsupported argument type " + invokeType);
                  return;
               }

               invokeIndex++;
               offset++;
            }

            // Warn if we got extra arguments
            if (offset < args.Length)
               ksLog.Warning(this, "RPC " + m_id + " in script " + m_method.DeclaringType + " expects " + executeArgs + " arguments, but received " + args.Length + ". The extras will be discarded.");

            // Now execute
            // Don't protect with try, let the exception propagate to invoker
            m_method.Invoke(target, m_invokeArgs);
         }
      }
   }
}
