using System;
using System.Collections;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using Object = System.Object;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    // This class provides a convenient way to access and manipulate an object's fields,
    // properties, methods, and constructors using reflection. It also provides methods
    // to get and set the object's value.
    public class ksReflectionObject
    {
        /// <summary>
        /// InvokeMethod is included so that FLAGS can also be passed to Type.InvokeMember in Call.
        /// </summary>
        private const BindingFlags FLAGS = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod;


        // A shared empty reflection object returned when a lookup fails.
        static ksReflectionObject m_voidObject = new ksReflectionObject();
        /// <summary>
        /// This single shared instance has no type. Every accessor checks m_type first, so chained
        /// lookups on it return Void or null instead of throwing.
        /// </summary>
        public static ksReflectionObject Void { get { return m_voidObject; } }


        // This property checks if this reflection object has no type.
        public bool IsVoid { get { return m_type == null; } }


        // Private fields to store the type, container object, and various
        // reflection info objects.
        private Type m_type;
        private object m_container;
        private object m_value;
        private PropertyInfo m_propertyInfo;
        private FieldInfo m_fieldInfo;
        private MethodInfo m_methodInfo;
        private ConstructorInfo m_constructorInfo;


        // Read-only properties to provide access to the various fields in this class.
        public Type Type { get { return m_type; } }
        public object Container { get { return m_container; } }
        public PropertyInfo PropertyInfo { get { return m_propertyInfo; } }
        public FieldInfo FieldInfo { get { return m_fieldInfo; } }


        // Private constructor that creates an "empty" `ReflectionObject` instance.
        private ksReflectionObject() {}


        // Constructs a new reflection object with the specified type.
        public ksReflectionObject(System.Type type)
        {
            m_type = type;
        }


        // Constructs a new reflection object with the specified assembly name and type name.
        public ksReflectionObject(string assemblyName, string typeName)
        {
            try
            {
                Assembly assembly = Assembly.Load(assemblyName);
                m_type = assembly.GetType(typeName);
                if(m_type == null)
                    ksLog.Error(this, "Unable to get type '"+typeName+"' in assembly '"+assembly.FullName+"'.");
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting type '"+typeName+"' in assembly '"+assemblyName+"'.", ex);
            }
        }


        // Constructs a new reflection object with the specified assembly and type name.
        public ksReflectionObject(Assembly assembly, string typeName)
        {
            try
            {
                m_type = assembly.GetType(typeName);
                if(m_type == null)
                    ksLog.Error(this, "Unable to get type '"+typeName+"' in assembly '"+assembly.FullName+"'.");
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting type '"+typeName+"' in assembly '"+assembly.FullName+"'.", ex);
            }
        }


        // Constructs a new reflection object with the specified value.
        public ksReflectionObject(object value)
        {
            m_value = value;
            if(value != null)
                m_type = value.GetType();
        }


        // Constructs a new reflection object with the specified property in the specified container object.
        public ksReflectionObject(object container, PropertyInfo propertyInfo)
        {
            m_container = container;
            m_propertyInfo = propertyInfo;
            m_type = propertyInfo.PropertyType;
        }


        // Constructs a new reflection object with the specified field in the specified container object.
        public ksReflectionObject(object container, FieldInfo fieldInfo)
        {
            m_container = container;
            m_fieldInfo = fieldInfo;
            m_type = fieldInfo.FieldType;
        }


        // Constructs a new reflection object with the specified method in the specified container object.
        public ksReflectionObject(object container, MethodInfo methodInfo)
        {
            m_container = container;
            m_methodInfo = methodInfo;
            // m_type is set to the type of the MethodInfo object itself, not the method's return
            // type. It is non-null only so that the m_type guards pass.
            m_type = m_methodInfo.GetType();
        }


        // Constructs a new reflection object with the specified constructor.
        public ksReflectionObject(ConstructorInfo constructorInfo)
        {
            m_constructorInfo = constructorInfo;
            // As with methods, m_type holds the type of the ConstructorInfo object, which keeps
            // the wrapper from being Void.
            m_type = m_constructorInfo.GetType();
        }


        // Gets the value of the object represented by this reflection object, using the specified instance if provided.
        public object GetValue(object instance = null)
        {
            try
            {
                // A wrapper made from a value, method or constructor has no member info, so this
                // returns the stored value or null. Property and field values are re-read each
                // call and cached in m_value, and on error the previous cached value is returned.
                if(m_propertyInfo != null)
                    m_value = m_propertyInfo.GetValue(instance != null ? instance : m_container, null);
                else if(m_fieldInfo != null)
                    m_value = m_fieldInfo.GetValue(instance != null ? instance : m_container);
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting value", ex);
            }

            return m_value;
        }


        // Sets the value of the object represented by this reflection object to the specified value.
        public void SetValue(object value)
        {
            if(m_type == null)
                return;

            try
            {
                if(m_propertyInfo != null)
                    m_propertyInfo.SetValue(m_container, value, null);
                else if(m_fieldInfo != null)
                    m_fieldInfo.SetValue(m_container, value);
                else
                    m_type = value == null ? null : value.GetType();

                // Always set the value.
                m_value = value;
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error setting value", ex);
            }
        }


        // Sets the value of the specified instance represented by this reflection object to the specified value.
        public void SetValue(object instance, object value)
        {
            if(m_type == null)
                return;

            try
            {
                if(m_propertyInfo != null)
                    m_propertyInfo.SetValue(instance, value, null);
                else if(m_fieldInfo != null)
                    m_fieldInfo.SetValue(instance, value);
                else
                    ksLog.Error(this, "PropertyInfo or fieldInfo is null.");
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error setting value", ex);
            }
        }


        // Gets the property with the specified name from the object represented by this reflection object.
        public ksReflectionObject GetProperty(string name, bool silent = false)
        {
            if(m_type == null)
                return Void;

            PropertyInfo info = null;
            try
            {
                // The loop walks base types because GetProperty and GetField with NonPublic do not
                // return private members declared in base classes.
                for(Type type = m_type; type != null && info == null; type = type.BaseType)
                    info = type.GetProperty(name, FLAGS);
            }
            catch(Exception ex)
            {
                if(!silent)
                    ksLog.Error(this, "Error getting property "+name, ex);
                return Void;
            }

            if(info == null)
            {
                if(!silent)
                    ksLog.Error(this, "Unable to find property "+name);
                return Void;
            }

            // The current value becomes the container of the new wrapper, so chained lookups read
            // through live objects. The value is read at lookup time, not when the new wrapper is
            // used.
            return new ksReflectionObject(GetValue(), info);
        }


        // Gets the field with the specified name from the object represented by this reflection object.
        public ksReflectionObject GetField(string name, bool silent = false)
        {
            if(m_type == null)
                return Void;

            FieldInfo info = null;
            try
            {
                for(Type type = m_type; type != null && info == null; type = type.BaseType)
                    info = type.GetField(name, FLAGS);
            }
            catch(Exception ex)
            {
                if(!silent)
                    ksLog.Error(this, "Error getting field "+name, ex);
                return Void;
            }

            if(info == null)
            {
                if(!silent)
                    ksLog.Error(this, "Unable to find field "+name);
                return Void;
            }

            return new ksReflectionObject(GetValue(), info);
        }


        // Gets the element at the specified index in the collection represented by this reflection object.
        public ksReflectionObject GetIndexedElement(int index)
        {
            if(m_type == null)
                return Void;

            var containter = GetValue();
            if(containter == null)
            {
                ksLog.Error(this, "Cannot get element from null.");
                return Void;
            }

            if(index < 0)
            {
                ksLog.Error(this, "Cannot get element at negative index: "+index);
                return Void;
            }

            try
            {
                // Support IList
                IList list = containter as IList;
                if(list != null)
                {
                    if(list.Count > index)
                        return new ksReflectionObject(list[index]);

                    ksLog.Error(this, "Index "+index+" is out of bounds. Count: "+list.Count);
                    return Void;
                }

                // Support IEnumerable
                IEnumerable enumerable = containter as IEnumerable;
                if(enumerable != null)
                {
                    IEnumerator enumerator = enumerable.GetEnumerator();
                    // The loop calls MoveNext index+1 times, so the enumerator stops on the
                    // requested element. For example, index 2 needs three MoveNext calls. The
                    // enumerator is not disposed.
                    for(int i = 0; i <= index; ++i)
                    {
                        if(!enumerator.MoveNext())
                        {
                            ksLog.Error(this, "Index "+index+" is out of bounds.");
                            return Void;
                        }
                    }

                    return new ksReflectionObject(enumerator.Current);
                }
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting element "+index, ex);
                return Void;
            }

            ksLog.Error(this, "Cannot get element from non-list and non-enumerable type "+m_type.FullName);
            return Void;
        }


        // Gets the method with the specified name from the object represented by this reflection object.
        public ksReflectionObject GetMethod(string name, bool silent)
        {
            return GetMethod(name, FLAGS, null, silent);
        }


        // Gets the method with the specified name and binding flags from the object represented by this reflection object.
        public ksReflectionObject GetMethod(string name, BindingFlags bindingFlags = FLAGS, System.Type[] paramTypes = null, bool silent = false)
        {
            if(m_type == null)
                return Void;

            MethodInfo info = null;
            try
            {
                // The loop climbs base types until a match is found. A name with several overloads
                // and no paramTypes makes GetMethod throw AmbiguousMatchException, which is caught
                // here.
                for(Type type = m_type; type != null && info == null; type = type.BaseType)
                    if(paramTypes == null)
                        info = type.GetMethod(name, bindingFlags);
                    else
                        info = type.GetMethod(name, bindingFlags, null, paramTypes, null);
            }
            catch(Exception ex)
            {
                if(!silent)
                    ksLog.Error(this, "Error getting method "+name, ex);
                return Void;
            }

            if(info == null)
            {
                if(!silent)
                    ksLog.Error(this, "Unable to find method "+name);
                return Void;
            }

            return new ksReflectionObject(GetValue(), info);
        }


        // Gets the constructor with the specified parameter types from the object represented by this reflection object.
        public ksReflectionObject GetConstructor(params System.Type[] paramTypes)
        {
            if(m_type == null)
                return Void;

            ConstructorInfo info = null;
            try
            {
                // Only public instance constructors are searched, unlike Construct, which uses
                // FLAGS.
                info = m_type.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, CallingConventions.HasThis, paramTypes, null);
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting constructor", ex);
                return Void;
            }

            if(info == null)
            {
                ksLog.Error(this, "Unable to find constructor");
                return Void;
            }

            return new ksReflectionObject(info);
        }


        // Gets the nested type with the specified name and binding flags from the object
        // represented by this reflection object.
        public ksReflectionObject GetNestedType(string name, BindingFlags bindingFlags = FLAGS)
        {
            if(m_type == null)
                return Void;

            Type info = null;
            try
            {
                info = m_type.GetNestedType(name, bindingFlags);
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error getting type "+name, ex);
                return Void;
            }

            if(info == null)
            {
                ksLog.Error(this, "Unable to find type "+name);
                return Void;
            }

            return new ksReflectionObject(info);
        }


        // Invokes the method represented by this reflection object, using the specified container and arguments.
        public object Invoke(params object[] args)
        {
            return InstanceInvoke(m_container, args);
        }


        // Invokes the method represented by this reflection object, using the specified
        // instance and arguments.
        public object InstanceInvoke(object instance, params object[] args)
        {
            if(m_type == null)
                return null;

            if(m_methodInfo != null)
            {
                try
                {
                    return m_methodInfo.Invoke(instance, args);
                }
                catch(Exception ex)
                {
                    // Do not print the exception thrown by the exit gui event.
                    if(!(ex.InnerException is ExitGUIException))
                        ksLog.Error(this, "Error invoking method "+m_methodInfo.Name, ex);
                }
            }
            else if(m_constructorInfo != null)
            {
                try
                {
                    return m_constructorInfo.Invoke(args);
                }
                catch(Exception ex)
                {
                    ksLog.Error(this, "Error invoking constructor "+m_constructorInfo.Name, ex);
                }
            }

            return null;
        }


        // Invokes the method represented by this reflection object, using the
        // specified container and arguments, and throws any exceptions that occur.
        public object InvokeThrowErrors(params object[] args)
        {
            return InstanceInvokeThrowErrors(m_container, args);
        }


        // Invokes the method represented by this reflection object, using the
        // specified instance and arguments, and throws any exceptions that occur.
        public object InstanceInvokeThrowErrors(object instance, params object[] args)
        {
            if(m_methodInfo != null)
            {
                return m_methodInfo.Invoke(instance, args);
            }
            else if(m_constructorInfo != null)
            {
                return m_constructorInfo.Invoke(args);
            }

            return null;
        }


        // Invokes the method with the specified name and arguments on the object
        // represented by this reflection object.
        public ksReflectionObject Call(string name, params object[] args)
        {
            if(m_type == null)
                return Void;

            try
            {
                // The result is wrapped as a value. A method that returns void yields a null value
                // and therefore a Void wrapper.
                return new ksReflectionObject(m_type.InvokeMember(name, FLAGS, null, GetValue(), args));
            }
            catch(Exception ex)
            {
				ksLog.Error(this, "Error invoking function "+name, ex);
            }

            return Void;
        }


        // Constructs a new object using the constructor that matches the specified arguments.
        public ksReflectionObject Construct(params object[] args)
        {
            if(m_type == null)
                return Void;

            try
            {
                // Get constructors with matching number of arguments
                Type[] argTypes = new Type[args.Length];
                for(int argIndex = 0; argIndex < args.Length; ++argIndex)
                    if(args[argIndex] != null)
                        argTypes[argIndex] = args[argIndex].GetType();

                ConstructorInfo info = null;
                foreach(ConstructorInfo constructor in m_type.GetConstructors(FLAGS))
                {
                    ParameterInfo[] parameters = constructor.GetParameters();
                    if(parameters.Length == args.Length && !constructor.IsStatic)
                    {
                        bool canUse = true;
                        for(int paramIndex = 0; paramIndex < parameters.Length; ++paramIndex)
                        {
                            Type argType = argTypes[paramIndex];
                            Type paramType = parameters[paramIndex].ParameterType;
                            if((argType != null && !paramType.IsAssignableFrom(argType)) || (argType == null && paramType.IsValueType && !IsNullable(paramType)))
                            {
                                canUse = false;
                                break;
                            }
                        }

                        if(canUse)
                        {
                            // More than one applicable constructor is treated as an error, and no
                            // best match is chosen.
                            if(info != null)
                            {
                                ksLog.Error(this, m_type+" constructor call is ambiguous.");
                                return Void;
                            }
                            info = constructor;
                        }
                    }
                }

                if(info == null)
                {
                    ksLog.Error(this, "Could not find "+m_type+" constructor matching given parameters.");
                    return Void;
                }

                return new ksReflectionObject(info.Invoke(args));
            }
            catch(Exception ex)
            {
                ksLog.Error(this, "Error constructing "+m_type, ex);
            }

            return Void;
        }


        private bool IsNullable(System.Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
    }
}
