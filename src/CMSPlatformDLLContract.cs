/*
 * Declares the shape of the native library's exports and the managed methods a subclass must
 * supply to call them. Every export returns an Int32 status and takes a log file path as its last
 * parameter. Inputs cross as ANSI strings, and text results come back as an unmanaged pointer plus
 * its length through ref parameters. A FreeStringData export that takes the same kind of pointer
 * by ref is declared alongside them. The abstract wrappers turn these conventions into a
 * CommonReturnCode and a managed string for the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace CMSPlatformMethods
{
    /// <summary>
    /// The contract between the platform wrapper and the native platform library: the delegate
    /// types of its exports, and the methods that call them.
    /// </summary>
    public abstract class CMSPlatformDLLContract
    {
        #region Native Export Delegates

        /// <summary>
        /// Cdecl makes the caller clean the stack, and Ansi marshals each String as a single-byte,
        /// null-terminated buffer. Every delegate here uses the same pair, so a change must match
        /// the native side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 GetFileVersionFuncPtr(String filePath, ref IntPtr versionNo, ref UInt32 versionLength, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 OberthurMiddlewareDetectionFuncPtr(ref IntPtr JSON, ref UInt32 JSONLength, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 SupportedMiddlewareDetectionFuncPtr(ref IntPtr JSON, ref UInt32 JSONLength, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 SetATRMiddlewareDetectionFuncPtr(String ATRMode, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 GetATRMiddlewareDetectionFuncPtr(ref IntPtr ATRMode, ref UInt32 ATRModeLength, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 DetectIdentityAgentFuncPtr(ref IntPtr JSON, ref UInt32 JSONLength, String logFilePath);

        /// <summary>
        /// With default marshalling, a Boolean parameter crosses as a four-byte Win32 BOOL, not a
        /// one-byte bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 SetIdentityAgentSpringCheckFuncPtr(Boolean onOff, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 SwitchEnrollmentModeFuncPtr(String mode, String logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate Int32 GetEnrollmentModeFuncPtr(ref IntPtr enrollmentMode, ref UInt32 enrollmentModeLength, String logFilePath);

        /// <summary>
        /// Takes the pointer by ref, so the native side receives the caller's variable and can
        /// change it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected delegate void FreeStringDataFuncPtr(ref IntPtr data);

        #endregion

        #region Native Export Wrappers

        /// <summary>
        /// Each wrapper reports the native status as a CommonReturnCode; the ones with an out
        /// String hand the text back as a managed string.
        /// </summary>
        protected abstract HSUtils.CommonReturnCode OnCPPGetFileVersion(string filePath, out string versionNo, string logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPOberthurMiddlewareDetection(out String JSON, String logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPSupportedMiddlewareDetection(out String JSON, String logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPSetATRMiddlewareDetection(String ATRMode, String logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPGetATRMiddlewareDetection(out String ATRMode, String logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPDetectIdentityAgent(out String JSON, String logFilePath = null);
        protected abstract HSUtils.CommonReturnCode OnCPPSetIdentityAgentSpringCheck(Boolean onOff, String logFilePath = null);
        /// <summary>
        /// These two start with a lowercase "on" and give logFilePath no default, so overrides must
        /// use these exact names and every call must pass a log path argument, null included.
        /// </summary>
        protected abstract HSUtils.CommonReturnCode onCPPSwitchEnrollmentMode(String mode, String logFilePath);
        protected abstract HSUtils.CommonReturnCode onCPPGetEnrollmentMode(out String enrollmentMode, String logFilePath);

        #endregion
    }
}
