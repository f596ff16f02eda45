// Stand-in for the maker's shared utility library HSUtils, which cannot be had: only the members
// that CMSPlatformMethods calls, doing their work through the .NET runtime.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace HSUtils
{
    /// <summary>
    /// Result codes shared by the platform wrappers. A native 0 is success.
    /// </summary>
    public enum CommonReturnCode
    {
        HS_SUCCESS = 0,
        HS_FAILURE = 1,
        HS_PARAMETERINVALID = 2,
        HS_INVALIDPARAMETER = 3,
        HS_LOADLIBRARYFAILED = 4,
        HS_DLLALREADYLOADED = 5,
        HS_DLLNOTLOADED = 6,
        HS_EMBEDDEDDLLNOTINITIALIZED = 7,
        HS_PINCANCELLED = 8,
        HS_UNSUPPORTEDFEATURE = 9,
    }

    /// <summary>
    /// An exception carrying a CommonReturnCode. A {0} in the message is filled with the code.
    /// </summary>
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode;

        public CommonException(String message, CommonReturnCode code)
            : base((message ?? String.Empty).Replace("{0}", code.ToString()))
        {
            returnCode = code;
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Gets the name of the method that reads it.
        /// </summary>
        public static String __FUNCTION__
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new StackFrame(1).GetMethod()?.Name ?? String.Empty; }
        }

        /// <summary>
        /// Writes the message to the console.
        /// </summary>
        public static void DebugConsoleEntry(String message, Boolean newLine)
        {
            if (newLine)
                Console.WriteLine(message);
            else
                Console.Write(message);
        }

        /// <summary>
        /// Loads a native library; a bare name is looked for in the application's own folder.
        /// </summary>
        /// <returns>The module handle, or IntPtr.Zero on failure.</returns>
        public static IntPtr loadLibrary(String name)
        {
            IntPtr handle;
            if (!NativeLibrary.TryLoad(System.IO.Path.Combine(AppContext.BaseDirectory, name), out handle))
                return IntPtr.Zero;
            return handle;
        }

        /// <summary>
        /// Unloads a native library loaded by loadLibrary.
        /// </summary>
        public static CommonReturnCode freeLibrary(IntPtr handle)
        {
            NativeLibrary.Free(handle);
            return CommonReturnCode.HS_SUCCESS;
        }

        /// <summary>
        /// Finds an export of a loaded library and makes a delegate of type T over it.
        /// </summary>
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr handle, String exportName, ref T outDelegate) where T : Delegate
        {
            IntPtr address;
            if (!NativeLibrary.TryGetExport(handle, exportName, out address))
                return CommonReturnCode.HS_FAILURE;
            outDelegate = Marshal.GetDelegateForFunctionPointer<T>(address);
            return CommonReturnCode.HS_SUCCESS;
        }
    }

    /// <summary>
    /// Gives an enum member a text of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public String StringValue { get; }

        public StringValueAttribute(String value)
        {
            StringValue = value;
        }
    }

    public static class StringValueExtension
    {
        /// <summary>
        /// Gets the StringValue of an enum member.
        /// </summary>
        public static String ToStringValue(this Enum value)
        {
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                StringValueAttribute attribute = field.GetCustomAttribute<StringValueAttribute>();
                if (attribute != null && field.GetValue(null).Equals(value))
                    return attribute.StringValue;
            }
            throw new ArgumentException("No StringValue for " + value);
        }

        /// <summary>
        /// Gets the member of T whose StringValue is the given text.
        /// </summary>
        public static T ToEnum<T>(String value) where T : struct, Enum
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                StringValueAttribute attribute = field.GetCustomAttribute<StringValueAttribute>();
                if (attribute != null && attribute.StringValue == value)
                    return (T)field.GetValue(null);
            }
            throw new ArgumentException("No member of " + typeof(T).Name + " has the StringValue " + value);
        }
    }
}
