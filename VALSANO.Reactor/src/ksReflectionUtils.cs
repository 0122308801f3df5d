/*
 * Collects the instance fields and properties that carry chosen attributes, walking up the base
 * type chain, and reads, writes and types them the same way whether each is a field or a property.
 * Clone builds a new object of the script's runtime type with its parameterless constructor, then
 * copies every editable, Unity-tagged or cloneable member into it. Arrays, generic lists and
 * generic dictionaries get a new container holding the same elements; every other value is
 * assigned as it is, so referenced objects end up shared by the original and the clone. If the
 * instance can't be built, Clone returns null; a member that fails is logged and left at its
 * constructor value.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;

namespace VALSANO.Reactor
{
   /// <summary>
   /// Helpful reflection methods.
   /// </summary>
   public static class ksReflectionUtils
   {
      // Logging channel for this class
      private static readonly string LOG_CHANNEL = typeof(ksReflectionUtils).ToString();

      // Edit actions

      /// <summary>
      /// Gets all the members from the type with the ksEditable and ksUnityTag attributes, optionally including inherited members.
      /// </summary>
      /// <param name="type">Type of class to inspect</param>
      /// <param name="includeInherited">Whether to include inherited members (i.e. members defined in a parent class)</param>
      /// <returns>Array of Reflection MemberInfos</returns>
      public static MemberInfo[] GetEditableMembers(Type type, bool includeInherited = true)
      {
         // Members are returned for this type first and then for each base type in turn, unless
         // includeInherited is false.
         return GetMembersWithAttribute(type, includeInherited, typeof(ksEditableAttribute), typeof(ksUnityTagAttribute));
      }

      /// <summary>
      /// Gets all the members from the type with the ksEditable, ksUnityTag, or ksCloneable attributes.
      /// </summary>
      /// <param name="type">Type of class to inspect</param>
      /// <returns>Array of Reflection MemberInfos</returns>
      public static MemberInfo[] GetCloneableMembers(Type type)
      {
         // Clone uses this list, so a member needs one of these three attributes to be copied;
         // inherited members are always included.
         return GetMembersWithAttribute(type, true, typeof(ksEditableAttribute), typeof(ksUnityTagAttribute), typeof(ksCloneableAttribute));
      }

      /// <summary>
      /// Gets all the members from the type that have one of the provided attributes, optionally including inherited members.
      /// </summary>
      /// <param name="type">Type of class to inspect</param>
      /// <param name="includeInherited">Whether to include inherited members (i.e. members defined in a parent class)</param>
      /// <param name="attributes">Attributes to filter by</param>
      /// <returns>Array of Reflection MemberInfos</returns>
      public static MemberInfo[] GetMembersWithAttribute(Type type, bool includeInherited, params Type[] attributes)
      {
         // Get member info for anything flagged with an edit attribute, we want Instance for non-static public and private, and DeclaredOnly otherwise we get duplicates for each level of inheritance
         BindingFlags privatePublicInstance = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
         FieldInfo[] fields = type.GetFields(privatePublicInstance).Where(prop => HasAnyAttributes(prop, attributes)).ToArray();
         PropertyInfo[] properties = type.GetProperties(privatePublicInstance).Where(prop => HasAnyAttributes(prop, attributes)).ToArray();
         // Fields come before properties at each level, and a derived type's members come before
         // its base type's, because the recursion appends the parent's list at the end.
         IEnumerable<MemberInfo> members = fields.Cast<MemberInfo>().Concat(properties);

         // Now get any parents
         if (includeInherited && type.BaseType != null)
            members = members.Concat(GetMembersWithAttribute(type.BaseType, true, attributes));

         // Return as array
         return members.ToArray();
      }

      /// <summary>
      /// Returns true at the first attribute type found on the member; an empty attribute list
      /// gives false.
      /// </summary>
      public static bool HasAnyAttributes(MemberInfo member, params Type[] attributes)
      {
         foreach (var attributeInfo in attributes)
         {
            if (Attribute.IsDefined(member, attributeInfo))
               return true;
         }
         return false;
      }

      /// <summary>
      /// Returns the declared type of the member, not the runtime type of its current value, so
      /// Clone decides how to copy from the declaration.
      /// </summary>
      public static Type GetType(MemberInfo memberInfo)
      {
         // Handle our two editable cases, field and property
         if (memberInfo is FieldInfo)
            return ((FieldInfo)memberInfo).FieldType;
         else if (memberInfo is PropertyInfo)
            return ((PropertyInfo)memberInfo).PropertyType;
         else
            throw new ArgumentException("Member info is neither a field or property.");
      }

      /// <summary>
      /// Properties are read with no index arguments; any member kind other than field or property
      /// throws.
      /// </summary>
      public static object GetValue(object script, MemberInfo memberInfo)
      {
         // Handle our two editable cases, field and property
         if (memberInfo is FieldInfo)
            return ((FieldInfo)memberInfo).GetValue(script);
         else if (memberInfo is PropertyInfo)
            return ((PropertyInfo)memberInfo).GetValue(script, null);
         else
            throw new ArgumentException("Member info is neither a field or property.");
      }

      /// <summary>
      /// Mirrors GetValue: fields and properties are set directly, anything else throws
      /// ArgumentException.
      /// </summary>
      public static void SetValue(object script, MemberInfo memberInfo, object value)
      {
         // Set new value
         if (memberInfo is FieldInfo)
            ((FieldInfo)memberInfo).SetValue(script, value);
         else if (memberInfo is PropertyInfo)
            ((PropertyInfo)memberInfo).SetValue(script, value, null);
         else
            throw new ArgumentException("Member info is neither a field or property.");
      }

      /// <summary>
      /// Clones a script that contains fields tagged with editable and/or cloneable attributes.
      /// </summary>
      /// <typeparam name="T">The type of the script.</typeparam>
      /// <param name="script">The script to clone.</param>
      /// <returns>A clone of the script.</returns>
      public static T Clone<T>(T script) where T : class
      {
         // Create container
         T clone = null;
         // The runtime type is used, so cloning through a base-class reference still yields an
         // instance of the derived class.
         Type type = script.GetType();

         // Get the cloneable fields
         try
         {
            // Needs a public parameterless constructor; untagged members of the clone keep
            // whatever that constructor sets.
            clone = (T)Activator.CreateInstance(type);
         }
         catch (Exception e)
         {
            ksLog.Error(LOG_CHANNEL, "Unable to construct instance of " + type.FullName, e);
            return null;
         }
         MemberInfo[] cloneableFields = GetCloneableMembers(type);

         // Loop through and copy fields
         foreach (MemberInfo memberInfo in cloneableFields)
         {
            try
            {
               // Any exception while reading, copying or assigning this member is caught below, so
               // one bad member doesn't stop the others.
               object oldValue = GetValue(script, memberInfo);
               Type memberType = GetType(memberInfo);

               // Try to new-up arrays, lists, and dictionaries instead of referring to the same object
               if (oldValue != null)
               {
                  // Shallow copy: an int[] {1, 2, 3} becomes a new int[3] with the same values,
                  // but for an array of objects both arrays point to the same elements.
                  if (memberType.IsArray)
                  {
                     Array values = (Array)oldValue;
                     Array copy = Array.CreateInstance(memberType.GetElementType(), values.Length);
                     Array.Copy(values, copy, values.Length);

                     // Set value to copy for assignment below
                     oldValue = copy;
                  }
                  else if (typeof(IList).IsAssignableFrom(memberType))
                  {
                     // Only types that implement the generic IList<> are copied; a list that is
                     // only the non-generic IList is assigned as is and stays shared.
                     foreach (Type inter in memberType.GetInterfaces())
                     {
                        if (inter.IsGenericType && inter.GetGenericTypeDefinition() == typeof(IList<>))
                        {
                           // Copy the list
                           IList valuesList = (IList)oldValue;
                           // The new list is built from the declared member type, so that type
                           // needs a public parameterless constructor; otherwise this throws and
                           // the member is skipped by the catch below.
                           IList copy = (IList)Activator.CreateInstance(memberType);
                           for (int i = 0; i < valuesList.Count; ++i)
                              copy.Add(valuesList[i]);

                           // Set value to copy for assignment below
                           oldValue = copy;
                        }
                     }
                  }
                  else if (typeof(IDictionary).IsAssignableFrom(memberType))
                  {
                     foreach (Type inter in memberType.GetInterfaces())
                     {
                        if (inter.IsGenericType && inter.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                        {
                           // Copy the dictionary
                           IDictionary dictionary = (IDictionary)oldValue;
                           // Keys and values are copied by reference into a new dictionary of the
                           // declared type, which also needs a public parameterless constructor.
                           IDictionary copy = (IDictionary)Activator.CreateInstance(memberType);                           
                           foreach (var key in dictionary.Keys)
                              copy[key] = dictionary[key];

                           // Set value to copy for assignment below
                           oldValue = copy;
                        }
                     }
                  }
               }

               // Set new value
               SetValue(clone, memberInfo, oldValue);
            }
            catch (Exception e)
            {
               // SetValue is never reached for this member, so the clone keeps its constructor
               // value.
               ksLog.Error(LOG_CHANNEL, "Error cloning " + memberInfo.Name, e);
            }
         }

         // Return
         return clone;
      }
   }
}
