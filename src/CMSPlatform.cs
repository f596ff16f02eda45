/*
 * Loads a native platform library chosen by process bitness and exposes its exports through one
 * lazily created instance. GetInstance creates the instance and calls LoadLibrary, which loads the
 * module and then binds every export to a delegate through OnMapDLLMethods. DestroyInstance calls
 * UnloadLibrary and drops the instance. Each public method checks its input and calls a protected
 * OnCPP or onCPP method, which takes the instance lock, checks that the module and the needed
 * delegates are present, calls the export and copies any returned ANSI string before freeing the
 * native buffer. Failures are raised as CommonException, caught in the same method, logged and
 * turned into the returned HSUtils.CommonReturnCode; GetInstance is the one member that throws to
 * its caller.
 */
using System;
using HSUtils;
using System.Runtime.InteropServices;

namespace CMSPlatformMethods
{
    /// <summary>
    /// Holds one native module handle and one delegate per mapped export. After construction,
    /// handle, flag, name and delegate state are read and written only under _guard. The static
    /// singleton fields use the separate _singletonGuard.
    /// </summary>
    public class CMSPlatform : CMSPlatformDLLContract
    {
        #region Private Members

        /// <summary>
        /// Module handle returned by HSUtils.Utilities.loadLibrary. IntPtr.Zero means nothing is
        /// loaded, and every native call checks this together with _libraryLoaded before it touches
        /// a delegate.
        /// </summary>
        private IntPtr _hModule;
        /// <summary>
        /// Set to true only after loadLibrary returns a non-zero handle, and cleared in
        /// UnloadLibrary's finally. It is already true while OnMapDLLMethods runs, because that
        /// method refuses to run unless the flag is set.
        /// </summary>
        private Boolean _libraryLoaded;
        /// <summary>
        /// Name of the module actually loaded, copied from either the 64-bit or the 32-bit name. It
        /// is used in error messages and reported by ActiveLibrary, and UnloadLibrary resets it to
        /// an empty string.
        /// </summary>
        private String _activeDLLName;
        /// <summary>
        /// Both candidate names are set once in the constructor from resources. LoadLibrary reads
        /// only the one matching System.Environment.Is64BitProcess and rejects it when it is null
        /// or whitespace.
        /// </summary>
        private String _DLLName64Bit;
        private String _DLLName32Bit;

        /// <summary>
        /// Delegates bound to native exports by OnMapDLLMethods. Each OnCPP method checks that its
        /// own delegate is non-null before calling it. The methods that receive a native string
        /// also require _FreeStringDataDelegate, so they can release the buffer.
        /// </summary>
        private GetFileVersionFuncPtr _GetFileVersionDelegate;
        private OberthurMiddlewareDetectionFuncPtr _OberthurMiddlewareDetectionDelegate;
        private SupportedMiddlewareDetectionFuncPtr _SupportedMiddlewareDetectionDelegate;
        private SetATRMiddlewareDetectionFuncPtr _SetATRMiddlewareDetectionDelegate;
        private GetATRMiddlewareDetectionFuncPtr _GetATRMiddlewareDetectionDelegate;
        private DetectIdentityAgentFuncPtr _DetectIdentityAgentDelegate;
        private SetIdentityAgentSpringCheckFuncPtr _SetIdentityAgentSpringCheckDelegate;
        
        /// <summary>
        /// The two enrollment delegates are mapped after the agent exports and are used only by
        /// onCPPSwitchEnrollmentMode and onCPPGetEnrollmentMode.
        /// </summary>
        private SwitchEnrollmentModeFuncPtr _SwitchEnrollmentModeDelegate;
        private GetEnrollmentModeFuncPtr _GetEnrollmentModeDelegate;
        /// <summary>
        /// Releases the buffers that the string-returning exports hand back. It is called from
        /// finally blocks, so the buffer is released even when the export reported a failure or
        /// reading the string threw.
        /// </summary>
        private FreeStringDataFuncPtr _FreeStringDataDelegate;

        /// <summary>
        /// Instance lock that serialises loading, unloading, mapping and every native call. C# lock
        /// is re-entrant for the same thread, so LoadLibrary can call OnMapDLLMethods and
        /// UnloadLibrary while it already holds this lock.
        /// </summary>
        private object _guard = new Object();

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Default Constructor
        /// </summary>
        private CMSPlatform() : base()
        {
            // Only the candidate names are set here. The constructor is private, so instances come
            // only from GetInstance, which calls LoadLibrary right after construction.
            this._DLLName64Bit = CMSPlatformRes.PLATFORM64DLL;
            this._DLLName32Bit = CMSPlatformRes.PLATFORM32DLL;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised by both SetATRMiddlewareDetection overloads after the native call succeeds. It is
        /// raised outside _guard, because the public wrappers take no lock. An exception thrown by
        /// a handler is caught by the wrapper and becomes its return code.
        /// </summary>
        public event EventHandler<ATRModeChangeEventArgs> OnATRModeChanged;
        /// <summary>
        /// Raised by both SwitchEnrollmentMode overloads on success. The event carries the mode
        /// that was requested, not a value read back from the library.
        /// </summary>
        public event EventHandler<EnrollmentModeChangeEventArgs> OnEnrollmentModeChanged;

        #endregion

        #region Public Methods, Properties and Enums

        /// <summary>
        /// Lazily creates and loads the single instance under _singletonGuard, so threads racing on
        /// first use load the library only once. A failed load resets the field and throws
        /// CommonException carrying the code from LoadLibrary. The next access then retries from
        /// the start.
        /// </summary>
        public static CMSPlatform GetInstance
        {
            get
            {
                // The reference is copied to a local inside the lock, so the value returned is the
                // one stored while _singletonGuard was held.
                CMSPlatform outPlatform = null;

                lock (_singletonGuard)
                {
                    // An instance is created on the first access, on the first access after
                    // DestroyInstance, or after a failed load. Any other access just returns the
                    // stored instance.
                    if (_platformInstance == null)
                    {
                        // Overwritten by LoadLibrary below; the initial value never reaches the
                        // throw.
                        HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

                        // Create the singleton instance.
                        _platformInstance = new CMSPlatform();

                        // Load the libraries.
                        callResult = _platformInstance.LoadLibrary();
                        // LoadLibrary reports failure through its return code rather than by
                        // throwing, and it has already logged the error and unloaded. This check
                        // turns that code back into an exception for the caller of the property.
                        if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            // Drop the unloaded instance, so the next call loads again.
                            _platformInstance = null;

                            // Throw the exception.
                            throw new HSUtils.CommonException(CMSPlatformRes.PLTINITFAILED, callResult);
                        }
                    }

                    // Reached only when the stored instance is non-null and loaded, because a
                    // failed load throws before this line.
                    outPlatform = _platformInstance;
                }

                return outPlatform;
            }
        }

        /// <summary>
        /// Destroys the platform instance.
        /// </summary>
        /// <returns>HSUtils.CommonReturnCode</returns>
        public static HSUtils.CommonReturnCode DestroyInstance()
        {
            // Stays HS_SUCCESS when no instance exists, so calling DestroyInstance twice returns
            // success the second time.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Holds the singleton lock while unloading, so GetInstance cannot hand out the
            // instance that is being torn down. The lock order is _singletonGuard first, then
            // _guard inside UnloadLibrary, the same order GetInstance uses through LoadLibrary.
            lock (_singletonGuard)
            {
                try
                {
                    // UnloadLibrary catches its own errors and returns a code. A non-success code
                    // is rethrown here, so the catch below logs it and returns that same code.
                    if (_platformInstance != null)
                    {
                        // Unload the library.
                        callResult = _platformInstance.UnloadLibrary();
                        if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(CMSPlatformRes.PLTUNINITFAILED, callResult);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message starts with the current function name from
                    // HSUtils.Utilities.__FUNCTION__, followed by the exception text.
                    String strMessage = String.Empty;

                    // Compares exact types. An exception derived from CommonException therefore
                    // goes to the general branch, and its own return code is not used.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        // The code carried by the CommonException becomes the method's result,
                        // e.g. the code that UnloadLibrary returned.
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A general exception keeps any failure code already recorded and replaces
                        // only HS_SUCCESS with HS_FAILURE. The method therefore does not report
                        // success after catching an exception.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Runs whether unloading succeeded, failed or threw. After DestroyInstance,
                    // the next GetInstance always builds and loads a fresh instance.
                    _platformInstance = null;
                }
            }

            // Done
            return callResult;
        }

        /// <summary>
        /// Static lock for creating and destroying the instance. It is separate from the
        /// per-instance _guard, so ordinary native calls on an existing instance do not wait on
        /// GetInstance.
        /// </summary>
        private static object _singletonGuard = new Object();
        /// <summary>
        /// Null until GetInstance loads successfully, and null again after DestroyInstance or a
        /// failed load.
        /// </summary>
        private static CMSPlatform _platformInstance = null;

        #endregion

        #region DLL Loading Methods

        /// <summary>
        /// Gets the name of the loaded library.
        /// </summary>
        public String ActiveLibrary
        {
            // Takes _guard, so a caller cannot see a name while a load or unload on another thread
            // is only partly done.
            get
            {
                lock (_guard)
                {
                    // Returns an empty string whenever the handle is zero or the loaded flag is
                    // clear, even if a name was recorded before a load failure.
                    if (_hModule == IntPtr.Zero || (_libraryLoaded == false))
                    {
                        return String.Empty;
                    }

                    return _activeDLLName;
                }
            }
        }
        /// <summary>
        /// This method loads the underlying DLL.
        /// </summary>
        /// <returns>CommonReturnCode</returns>
        private HSUtils.CommonReturnCode LoadLibrary()
        {
            // Checks the name for the current bitness, loads the module, sets _libraryLoaded, then
            // maps every export. Any failure after the handle is obtained unloads the module
            // again. On a non-success return, the handle, flag and name are therefore cleared.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            lock (_guard)
            {
                try
                {
                    // Sanity checks.
                    if (System.Environment.Is64BitProcess)
                    {
                        if (String.IsNullOrWhiteSpace(_DLLName64Bit))
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(
                                CMSPlatformRes.CMS64BITDLLPATHINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                        }
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(_DLLName32Bit))
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(
                                CMSPlatformRes.CMS32BITDLLPATHINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                        }
                    }

                    // Sanity check.
                    if (_libraryLoaded == false)
                    {
                        // Load the relevant library.
                        if (System.Environment.Is64BitProcess)
                        {
                            // The name is recorded before loading, so the load-failure message
                            // below can include it.
                            _activeDLLName = _DLLName64Bit;
                        }
                        else
                        {
                            _activeDLLName = _DLLName32Bit;
                        }

                        // loadLibrary returns IntPtr.Zero on failure rather than throwing.
                        _hModule = 
                            HSUtils.Utilities.loadLibrary(_activeDLLName);
                        // A zero handle means the load failed. _libraryLoaded is still false at
                        // this point, so the catch does not call UnloadLibrary.
                        if (_hModule == IntPtr.Zero)
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(
                                String.Format(CMSPlatformRes.LOADDLLFAIL, this._activeDLLName),
                                HSUtils.CommonReturnCode.HS_LOADLIBRARYFAILED);
                            
                        }

                        // Load is successful.
                        _libraryLoaded = true;

                        // Map and store delegate pointers here.
                        callResult = 
                            OnMapDLLMethods();
                        // The flag was set before mapping, because OnMapDLLMethods checks it. If
                        // mapping fails, the set flag makes the catch unload the module, and the
                        // code from OnMapDLLMethods is the one returned.
                        if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(
                                String.Format(CMSPlatformRes.FAILTOMAPCMSDLL, this._activeDLLName), callResult);
                        }
                    }
                    else
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DLLALREADYLOADED, this._activeDLLName),
                            HSUtils.CommonReturnCode.HS_DLLALREADYLOADED);
                    }
                }
                catch (Exception ex)
                {
                    // Built from the exception below and sent to both NLog and the debug console.
                    String strMessage = String.Empty;

                    // Unload library first.
                    if (_libraryLoaded == true)
                    {
                        // UnloadLibrary takes _guard again, which the re-entrant lock allows. It
                        // clears the handle, flag and name. Its own return code is ignored, so the
                        // caller gets the code of the original failure.
                        UnloadLibrary();
                    }

                    // The code of a CommonException raised above, such as HS_LOADLIBRARYFAILED or
                    // a mapping code, becomes the result.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A general exception replaces only HS_SUCCESS with HS_FAILURE. A code
                        // already set by an earlier failed step is kept.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
            }

            // HS_SUCCESS only when the module was loaded and every export was mapped.
            return callResult;
        }

        /// <summary>
        /// This method unloads the library
        /// </summary>
        /// <returns>CommonReturnCode</returns>
        private HSUtils.CommonReturnCode UnloadLibrary()
        {
            // Frees the handle when the module is loaded, and reports HS_DLLNOTLOADED when it is
            // not. Whatever happens, the finally block clears the handle, flag and name, so even a
            // failed free leaves the instance marked unloaded.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            lock (_guard)
            {
                try
                {
                    // Sanity checks.
                    if (_hModule != IntPtr.Zero && (_libraryLoaded == true))
                    {
                        // Free the library.
                        callResult = HSUtils.Utilities.freeLibrary(_hModule);
                        // freeLibrary returns a code instead of throwing. A non-success code is
                        // raised, so it is logged with the module name in the message and
                        // returned.
                        if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            // Throw the exception.
                            throw new HSUtils.CommonException(
                                String.Format(CMSPlatformRes.UNLOADCMSDLLFAIL, this._activeDLLName), callResult);
                        }
                    }
                    else
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.DLLALREADYUNLOADED, HSUtils.CommonReturnCode.HS_DLLNOTLOADED);
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are logged but do not stop the reset in the finally block
                    // below.
                    String strMessage = String.Empty;

                    // Covers both the failed free and the not-loaded case. Either way, the
                    // CommonException code is returned.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // Only a non-CommonException reaches here. A failure code already received
                        // from freeLibrary is kept.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Reset the relevant members.
                    _hModule = IntPtr.Zero;
                    // Delegate fields are not cleared here. Every native call checks _hModule and
                    // _libraryLoaded before using a delegate, so a delegate left from the previous
                    // load is not reached after unload.
                    _libraryLoaded = false;
                    // ActiveLibrary already returns empty once the flag is clear; this also clears
                    // the name used in later messages.
                    _activeDLLName = String.Empty;
                }
            }

            // HS_SUCCESS only when a loaded module was freed without error.
            return callResult;
        }

        /// <summary>
        /// This method maps all function pointers to delegates.
        /// </summary>
        /// <returns>CommonReturnCode</returns>
        virtual protected HSUtils.CommonReturnCode OnMapDLLMethods()
        {
            // Binds each export named in CMSPlatformRes to its delegate field in a fixed order. It
            // stops at the first export that cannot be bound, raising a message with that export's
            // name. The code returned is the one from mapDLLFuncPtrToDelegate.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Already held when called from LoadLibrary; the re-entrant lock lets this method take
            // it again.
            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.CMSDLLNOTINITIALIZED,
                            HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Get pointer for GetFileVersion Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<GetFileVersionFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_GETFILEVERSION, ref _GetFileVersionDelegate);
                    // mapDLLFuncPtrToDelegate fills the field through ref and returns a code. On
                    // failure, delegates mapped earlier keep their values, and LoadLibrary then
                    // unloads the module.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, CMSPlatformRes.DLLEXPORT_GETFILEVERSION), callResult);
                    }

                    // Get pointer for OberthurMiddlewareDetection Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<OberthurMiddlewareDetectionFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_OTMIDDLEWAREDETECTION,
                                ref _OberthurMiddlewareDetectionDelegate);
                    // Same pattern for the detection export used by
                    // OnCPPOberthurMiddlewareDetection, whose JSON both public overloads return.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, 
                                CMSPlatformRes.DLLEXPORT_OTMIDDLEWAREDETECTION), callResult);
                    }

                    // Get pointer for SupportedMiddlewareDetection Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<SupportedMiddlewareDetectionFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_SUPPORTEDMIDDLEWAREDETECTION,
                                ref _SupportedMiddlewareDetectionDelegate);
                    // Binds the export used by OnCPPSupportedMiddlewareDetection. A failure here
                    // leaves the two delegates above mapped, but the load as a whole fails.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE,
                                CMSPlatformRes.DLLEXPORT_SUPPORTEDMIDDLEWAREDETECTION), callResult);
                    }

                    // Get pointer for SetATRMiddlewareDetection Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<SetATRMiddlewareDetectionFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_SETATRMIDDLEWAREDETECTION,
                                ref _SetATRMiddlewareDetectionDelegate);
                    // Binds the setter used by OnCPPSetATRMiddlewareDetection. It takes a string
                    // and returns no buffer, so its caller does not need the free-string delegate.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE,
                                CMSPlatformRes.DLLEXPORT_SETATRMIDDLEWAREDETECTION), callResult);
                    }

                    // Get pointer for GetATRMiddlewareDetection Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<GetATRMiddlewareDetectionFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_GETATRMIDDLEWAREDETECTION,
                                ref _GetATRMiddlewareDetectionDelegate);
                    // Binds the getter used by OnCPPGetATRMiddlewareDetection. It returns a native
                    // string that must later be freed.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE,
                                CMSPlatformRes.DLLEXPORT_GETATRMIDDLEWAREDETECTION), callResult);
                    }

                    // Get pointer for DetectIdentityAgent Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<DetectIdentityAgentFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_DETECTIDENTITYAGENT,
                                ref _DetectIdentityAgentDelegate);
                    // Binds the agent detection export. Its caller treats only negative results as
                    // failure.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE,
                                CMSPlatformRes.DLLEXPORT_DETECTIDENTITYAGENT), callResult);
                    }

                    // Get pointer for SetIdentityAgentSpringCheck Method.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<SetIdentityAgentSpringCheckFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_SETIASPRINGCHECK,
                                ref _SetIdentityAgentSpringCheckDelegate);
                    // Binds the spring-check export, which takes a Boolean and returns no buffer.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, CMSPlatformRes.DLLEXPORT_SETIASPRINGCHECK), callResult);
                    }

                    // The enrollment getter is bound here. It returns its mode as a native string
                    // that onCPPGetEnrollmentMode frees.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<GetEnrollmentModeFuncPtr>
                            (_hModule, CMSPlatformRes.DLLEXPORT_GETENROLLMENTMODE, 
                                ref _GetEnrollmentModeDelegate);
                    // A failure here stops mapping before the switch and free-string exports are
                    // bound.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException (
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, CMSPlatformRes.DLLEXPORT_GETENROLLMENTMODE),
                                callResult);
                    }

                    // Binds the enrollment switch export, which takes the mode string and returns
                    // no buffer.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<SwitchEnrollmentModeFuncPtr>
                            (_hModule, CMSPlatformRes.DLLEXPORT_SWITCHENROLLMENTMODE, 
                                ref _SwitchEnrollmentModeDelegate);
                    // Same error handling as the exports above. The message names the switch
                    // export.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException (
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, CMSPlatformRes.DLLEXPORT_SWITCHENROLLMENTMODE), 
                                callResult);
                    }

                    // FreeStringData is bound last. All string-returning methods check this
                    // delegate, so a load that fails before this point never leaves a callable
                    // string path.
                    callResult =
                        HSUtils.Utilities.mapDLLFuncPtrToDelegate<FreeStringDataFuncPtr>
                            (this._hModule, CMSPlatformRes.DLLEXPORT_FREESTRINGDATA, ref _FreeStringDataDelegate);
                    // A failure here still fails the whole load, and LoadLibrary unloads the
                    // module.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.FAILEDTOMAPDELEGATE, CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            callResult);
                    }
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    // The mapping code or HS_EMBEDDEDDLLNOTINITIALIZED from the CommonException
                    // becomes the result returned to LoadLibrary.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException thrown during mapping replaces only HS_SUCCESS, so
                        // a code already received from a mapping call is kept.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
            }

            // LoadLibrary treats anything other than HS_SUCCESS as a failed load.
            return callResult;
        }

        /// <summary>
        /// Method used for resetting all mapped methods.
        /// </summary>
        /// <returns>CommonReturnCode</returns>
        virtual protected HSUtils.CommonReturnCode OnUnMapDLLMethods()
        {
            lock (_guard)
            {
                _GetFileVersionDelegate = null;
                _OberthurMiddlewareDetectionDelegate = null;
                _SetATRMiddlewareDetectionDelegate = null;
                _GetATRMiddlewareDetectionDelegate = null;
                _DetectIdentityAgentDelegate = null;
                _SetIdentityAgentSpringCheckDelegate = null;
                _FreeStringDataDelegate = null;
                return HSUtils.CommonReturnCode.HS_SUCCESS;
            }
        }

        #endregion

        #region CMS PLATFORM METHODS Implementation

        /// <summary>
        /// This method gets file version of specified file path
        /// </summary>
        /// <param name="filePath">Specifies the file path</param>
        /// <param name="versionNo">Receives the version number of file</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        virtual public HSUtils.CommonReturnCode GetFileVersion(String filePath, out String versionNo, String logFilePath = null)
        {
            // Rejects a null or whitespace path, then delegates to OnCPPGetFileVersion, which
            // repeats the check under the lock. versionNo is empty on every failure path.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // An out parameter must be assigned on every path. It is set first and reset again in
            // the catch.
            versionNo = String.Empty;
            try
            {
                if(String.IsNullOrWhiteSpace(filePath))
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.FILEPATHINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                }

                // Call the underlying C++ interface.
                callResult = OnCPPGetFileVersion(filePath, out versionNo, logFilePath);
                // A failure code from the inner method, which has already logged its own message,
                // is raised again. This method logs it with ONCPPGETVERSIONFAILED and returns the
                // same code.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPGETVERSIONFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Clears any partial value so callers never see a version alongside a failure
                // code.
                versionNo = String.Empty;

                // Carries either HS_PARAMETERINVALID from the path check here or the code returned
                // by OnCPPGetFileVersion.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException reaches this branch; an inner failure code
                    // already in callResult is kept.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;
        }
        /// <summary>
        /// Runs the native call under _guard. It checks the path, that the module is loaded, and
        /// that both the version and free-string delegates are bound. It then calls the export,
        /// which fills stringPtr and stringLength.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPGetFileVersion(string filePath, out string versionNo, string logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Assigned first because it is an out parameter; it stays empty unless the export
            // succeeds.
            versionNo = String.Empty;

            // Stays IntPtr.Zero unless the export hands back a buffer. The finally block frees
            // only non-zero pointers, so a call that fails before the export runs frees nothing.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            // The lock covers the export call, the string copy and the free. The buffer therefore
            // cannot be released by an unload on another thread while it is being read.
            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if (String.IsNullOrWhiteSpace(filePath))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.FILEPATHINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                    }

                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_GetFileVersionDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_GETFILEVERSION),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The export's integer result is cast to CommonReturnCode. Any value other
                    // than HS_SUCCESS is treated as failure here, unlike the detection calls
                    // below, which accept non-negative values.
                    callResult =
                        (HSUtils.CommonReturnCode) _GetFileVersionDelegate(filePath, ref stringPtr, ref stringLength, logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_GETFILEVERSION),
                            callResult);
                    }

                    // PtrToStringAnsi reads a null-terminated ANSI string and returns null for a
                    // zero pointer. The null check below turns that into an empty string.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    // The managed copy is made before the finally block frees the native buffer,
                    // so versionNo stays valid afterwards.
                    versionNo = strTemp;
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    // Cleared so a failure never returns a version string.
                    versionNo = String.Empty;

                    // The code from the parameter, load or delegate checks, or the export's own
                    // failure code, becomes the result.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException, such as one from reading the string, replaces
                        // only HS_SUCCESS with HS_FAILURE.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Runs inside _guard. It also runs when the export reported failure but
                        // still set a pointer, so no buffer returned by the export is left behind.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            // HS_SUCCESS with a version string, or a failure code with an empty string.
            return callResult;

        }

        /// <summary>
        /// Detect the availability of Oberthur middleware
        /// </summary>
        /// <param name="outOTMWDetection">Pointer to output destination or OTMWDetection</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        /// <returns>HSUtils.CommonReturnCode</returns>
        virtual public HSUtils.CommonReturnCode OberthurMiddlewareDetection(out OTMWDetection outOTMWDetection, String logFilePath = null)
        {
            // Gets the detection JSON and deserialises it into OTMWDetection with Newtonsoft.Json.
            // HS_PINCANCELLED from the inner call is accepted like HS_SUCCESS, so callers must
            // expect either code when the object is filled.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Held in a local and copied to the out parameter in finally, so the caller always
            // gets either the parsed object or null.
            OTMWDetection otmw = null;

            try
            {
                // Holds the payload from the inner method; it is empty when that method failed.
                String JSON = String.Empty;
                callResult = OnCPPOberthurMiddlewareDetection(out JSON, logFilePath);
                // The inner method returns HS_PINCANCELLED or HS_SUCCESS on its success path. Both
                // carry a JSON payload, and any other code is raised with the detection-failed
                // message and returned.
                switch (callResult)
                {
                    case HSUtils.CommonReturnCode.HS_SUCCESS:
                    case HSUtils.CommonReturnCode.HS_PINCANCELLED:
                        // A malformed payload makes DeserializeObject throw an exception that is
                        // not a CommonException. It is handled by the general branch of the catch,
                        // and the out object is left null.
                        otmw = Newtonsoft.Json.JsonConvert.DeserializeObject<OTMWDetection>(JSON);
                        break;
                    default:
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.ONCPPOTMIDDLEWAREDETECTIONFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Discards any partly built object so a failure code is never paired with a
                // result.
                otmw = null;

                // Covers the failure code raised from the switch above, which becomes the result.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException, such as a deserialisation error, reaches this
                    // branch. It is the only way a payload that was read fails to produce an
                    // object.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }
            finally
            {
                // Assigning in finally covers the success, failure and exception paths with a
                // single statement.
                outOTMWDetection = otmw;
            }

            // Callers should treat both HS_SUCCESS and HS_PINCANCELLED as having a result.
            return callResult;
        }
        /// <summary>
        /// Same as the overload above without deserialising. It returns the raw JSON and passes
        /// HS_PINCANCELLED through as a non-failure code.
        /// </summary>
        virtual public HSUtils.CommonReturnCode OberthurMiddlewareDetection(out String JSON, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            try
            {
                // The inner method fills JSON directly. On its failure paths, it leaves JSON
                // empty.
                callResult = OnCPPOberthurMiddlewareDetection(out JSON, logFilePath);
                // Both accepted codes leave the payload as returned. Any other code is logged and
                // returned with an empty string.
                switch (callResult)
                {
                    case HSUtils.CommonReturnCode.HS_SUCCESS:
                    case HSUtils.CommonReturnCode.HS_PINCANCELLED:
                        // ** NO CODE **;
                        break;
                    default:
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.ONCPPOTMIDDLEWAREDETECTIONFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Cleared so a failure is never paired with leftover JSON.
                JSON = String.Empty;

                // The inner method's failure code, raised in the default case above, becomes this
                // method's result.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            // HS_SUCCESS or HS_PINCANCELLED with JSON, or another code with an empty string.
            return callResult;

        }
        /// <summary>
        /// Calls the middleware detection export under _guard. Unlike most exports here, only a
        /// negative result is a failure. Non-negative results are folded into HS_SUCCESS or
        /// HS_PINCANCELLED before the JSON is read.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPOberthurMiddlewareDetection(out String JSON, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            // Filled by the export. The finally block frees it only when it is non-zero.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_OberthurMiddlewareDetectionDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_OTMIDDLEWAREDETECTION),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The log path is passed through unchanged. The export may return a buffer
                    // even when its result is not HS_SUCCESS.
                    callResult =
                        (HSUtils.CommonReturnCode)_OberthurMiddlewareDetectionDelegate(ref stringPtr, ref stringLength, logFilePath);
                    // Negative native results are errors. For example, a native -3 is raised here
                    // and returned by the catch as 3.
                    if ((Int32)callResult < 0)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_OTMIDDLEWAREDETECTION),
                            callResult);
                    }

                    // A native result equal to HS_SUCCESS is reported as HS_PINCANCELLED, and any
                    // other non-negative result as HS_SUCCESS. The public overloads accept both
                    // codes.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_PINCANCELLED;
                    }
                    else
                    {
                        callResult = HSUtils.CommonReturnCode.HS_SUCCESS;
                    }

                    // The JSON is read in both folded cases, so a payload is returned alongside
                    // HS_PINCANCELLED as well.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    JSON = strTemp;
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    // Cleared so no JSON is returned with a failure code.
                    JSON = String.Empty;

                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        Int32 ccValue = (Int32)((ex as HSUtils.CommonException).returnCode);
                        // Negative codes are made positive before returning. For example, -7
                        // raised from the export is returned as 7, while a non-negative code
                        // passes through unchanged.
                        callResult = (HSUtils.CommonReturnCode)(ccValue < 0 ? Math.Abs(ccValue) : ccValue);
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException, such as one from reading the string, replaces
                        // only HS_SUCCESS with HS_FAILURE; a folded HS_PINCANCELLED is kept.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Frees the native buffer under _guard after the managed copy is made,
                        // including when the export failed but set a pointer.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            // Non-negative on every path that goes through the code conversion above.
            return callResult;
        }

        /// <summary>
        /// Detect the availability of supported middleware
        /// </summary>
        /// <param name="JSON">Receives detection results as JSON</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        virtual public HSUtils.CommonReturnCode SupportedMiddlewareDetection(out String JSON, String logFilePath = null)
        {
            // Returns the supported-middleware JSON from the inner call. Like the detection
            // overloads above, it accepts HS_PINCANCELLED as well as HS_SUCCESS as a non-failure
            // code.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            try
            {
                // The inner method fills JSON only on its success path; on failure, JSON is empty.
                callResult = OnCPPSupportedMiddlewareDetection(out JSON, logFilePath);
                // Any code other than the two accepted ones is logged with the supported-detection
                // message and returned unchanged.
                switch (callResult)
                {
                    case HSUtils.CommonReturnCode.HS_SUCCESS:
                    case HSUtils.CommonReturnCode.HS_PINCANCELLED:
                        // ** NO CODE **;
                        break;
                    default:
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.ONCPPSUPPORTEDMIDDLEWAREDETECTIONFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Cleared so a failure code never comes with leftover JSON.
                JSON = String.Empty;

                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException reaches here, and it replaces only HS_SUCCESS
                    // with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;

        }
        /// <summary>
        /// Requires the native result to equal HS_SUCCESS exactly, then copies the JSON before the
        /// buffer is freed. Failure codes are made positive in the catch, as in the middleware
        /// detection call above.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPSupportedMiddlewareDetection(out String JSON, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            // Zero until the export fills it, so the finally block skips the free when the call
            // never ran.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_SupportedMiddlewareDetectionDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID, 
                                CMSPlatformRes.DLLEXPORT_SUPPORTEDMIDDLEWAREDETECTION), 
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    callResult =
                        (HSUtils.CommonReturnCode)_SupportedMiddlewareDetectionDelegate(ref stringPtr, ref stringLength, logFilePath);
                    // Any non-HS_SUCCESS result, positive or negative, is treated as failure for
                    // this export.
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_SUPPORTEDMIDDLEWAREDETECTION),
                            callResult);
                    }

                    // Read as a null-terminated ANSI string. A zero pointer yields null and
                    // becomes an empty string below.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    JSON = strTemp;
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    JSON = String.Empty;

                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        Int32 ccValue = (Int32)((ex as HSUtils.CommonException).returnCode);
                        // For example, a native result of -2 is raised above and returned as 2.
                        // Positive failure codes are returned unchanged.
                        callResult = (HSUtils.CommonReturnCode)(ccValue < 0 ? Math.Abs(ccValue) : ccValue);
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException after a successful call replaces HS_SUCCESS with
                        // HS_FAILURE.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Runs under _guard after the copy, so the returned JSON is unaffected by
                        // the free.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            // HS_SUCCESS with JSON, or a non-negative failure code with an empty string.
            return callResult;
        }

        /// <summary>
        /// Set the desired ATR detection scheme to be used.
        /// </summary>
        /// <param name="inAtrMode">Receives ATR mode</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        virtual public HSUtils.CommonReturnCode SetATRMiddlewareDetection(SmartCardPlatformConfig.ATRMode inAtrMode, String logFilePath = null)
        {
            // Maps the enum to the string the native export expects. SCP_NOTSET gives
            // HS_PARAMETERINVALID, and any member other than the two supported ones gives
            // HS_UNSUPPORTEDFEATURE, both before the library is called.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            try
            {
                // Sanity check.
                if (inAtrMode == SmartCardPlatformConfig.ATRMode.SCP_NOTSET)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.ATRMODEINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                }

                // Convert the input enum to string equivalent.
                String strATRMode = String.Empty;
                // Each of the two supported members is converted to its literal name. The enum
                // overload of GetATRMiddlewareDetection maps the same two strings back.
                if (inAtrMode == SmartCardPlatformConfig.ATRMode.SCP_GEMSAFE)
                {
                    strATRMode = "GEMSAFE";
                }
                else if (inAtrMode == SmartCardPlatformConfig.ATRMode.SCP_PIVMINIDRIVER)
                {
                    strATRMode = "PIVMINIDRIVER";
                }
                else
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.ATRMODEUNSUPPORTED, HSUtils.CommonReturnCode.HS_UNSUPPORTEDFEATURE);
                }

                // Call the underlying C++ interface.
                callResult = OnCPPSetATRMiddlewareDetection(strATRMode, logFilePath);
                // A failure in the inner call is logged with the set-detection message and
                // returned unchanged. The event is not raised in that case.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPSETATRMIDDLEWAREDETECTIONFAILED, callResult);
                }

                // Notify subscribers.
                OnATRModeChanged?.Invoke(this, new ATRModeChangeEventArgs
                {
                    AtrModeSet = inAtrMode
                });
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Carries HS_PARAMETERINVALID, HS_UNSUPPORTEDFEATURE or the inner code raised
                // above.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Also covers an exception thrown by an event handler, which turns the result
                    // into HS_FAILURE even though the native mode was already set.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;
        }
        /// <summary>
        /// Passes any non-blank string to the native export without checking it against known
        /// names, so the export decides whether it is valid. The event value is then parsed from
        /// the same string with StringValueExtension.ToEnum. If that conversion throws, the mode
        /// stays set natively, but a failure code is returned and no event is raised.
        /// </summary>
        virtual public HSUtils.CommonReturnCode SetATRMiddlewareDetection(String ATRMode, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            try
            {
                // Sanity check.
                if (String.IsNullOrWhiteSpace(ATRMode))
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.ATRMODEINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                }

                // Call the underlying C++ interface.
                callResult = OnCPPSetATRMiddlewareDetection(ATRMode, logFilePath);
                // The inner method has already logged its own failure. This adds the set-detection
                // message and returns the same code.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPSETATRMIDDLEWAREDETECTIONFAILED, callResult);
                }

                // Notify subscribers.
                OnATRModeChanged?.Invoke(this, new ATRModeChangeEventArgs
                {
                    AtrModeSet = HSUtils.StringValueExtension.ToEnum<SmartCardPlatformConfig.ATRMode>(ATRMode)
                });
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Includes HS_PARAMETERINVALID for a blank string and the inner failure code.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // A non-CommonException, such as one from converting the string for the event,
                    // replaces HS_SUCCESS with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;
        }
        /// <summary>
        /// Passes the mode string and log path to the export under _guard. The export returns no
        /// buffer, so no free-string delegate is needed, and only an exact HS_SUCCESS counts as
        /// success.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPSetATRMiddlewareDetection(String ATRMode, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            lock (_guard)
            {
                try
                {
                    // Sanity checks.
                    if (String.IsNullOrWhiteSpace(ATRMode))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.ATRMODEINVALID,
                            HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                    }

                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_SetATRMiddlewareDetectionDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_SETATRMIDDLEWAREDETECTION),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The export's integer result is cast straight to CommonReturnCode. There is
                    // no sign conversion here, unlike the string-returning detection calls.
                    callResult =
                        (HSUtils.CommonReturnCode) _SetATRMiddlewareDetectionDelegate(ATRMode, logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED, 
                                CMSPlatformRes.DLLEXPORT_SETATRMIDDLEWAREDETECTION),
                            callResult);
                    }
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    // The result is the code from the checks above or the export's own failure
                    // code, returned without the sign conversion used by the detection calls.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
            }

            return callResult;
        }

        /// <summary>
        /// This method switches enrollment mode on the underlying platform.
        /// </summary>
        /// <param name="mode">Specifies the enrollment mode</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        public HSUtils.CommonReturnCode SwitchEnrollmentMode(PlatformEnrollmentMode mode, String logFilePath = null)
        {
            // Rejects values above APPLET_MAX, converts the enum to its string value with
            // ToStringValue, and calls onCPPSwitchEnrollmentMode. On success it raises
            // OnEnrollmentModeChanged. Failures in the enrollment methods are logged to NLog only,
            // not to the debug console.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            try
            {
                // ** Sanity checks **;
                if (mode > PlatformEnrollmentMode.APPLET_MAX)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ENROLLMODEINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                }

                // Call the underlying C++ interface.
                callResult = this.onCPPSwitchEnrollmentMode(mode.ToStringValue(), logFilePath);
                // The inner failure code is returned unchanged after being logged with the
                // switch-failed message.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPSWITCHENROLLMENTMODEFAILED, callResult);
                }

                // Notify subscribers.
                OnEnrollmentModeChanged?.Invoke(this, new EnrollmentModeChangeEventArgs
                {
                    enrollmentModeSet = mode
                });
            }
            catch (Exception e)
            {
                String strMessage = String.Empty;

                // Carries HS_PARAMETERINVALID from the range check or the inner failure code.
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (e as HSUtils.CommonException).returnCode;
                    strMessage = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    // Also reached when an event handler throws a non-CommonException after the
                    // mode has switched.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }
                    strMessage = "Exception occurred: " + e.Message + ".";
                }

                // logger
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                // The null-conditional call logs only when a logger is returned, matching the
                // explicit null checks in the other methods.
                dllLogger?.Error(strMessage);
            }

            return callResult;
        }
        /// <summary>
        /// Accepts only the exact string values of COMPATIBILITY and AGILE, compared
        /// case-sensitively. Null and any other string, including other members' string values, are
        /// rejected with HS_PARAMETERINVALID before the library is called.
        /// </summary>
        public HSUtils.CommonReturnCode SwitchEnrollmentMode(String mode, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            try
            {
                // ** Sanity checks **;
                if (mode != PlatformEnrollmentMode.COMPATIBILITY.ToStringValue() && mode != PlatformEnrollmentMode.AGILE.ToStringValue())
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ENROLLMODEINVALID, HSUtils.CommonReturnCode.HS_PARAMETERINVALID);
                }

                // Call the underlying C++ interface.
                callResult = this.onCPPSwitchEnrollmentMode(mode, logFilePath);
                // A failure from the inner method is logged and returned with its own code, and no
                // event is raised.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPSWITCHENROLLMENTMODEFAILED, callResult);
                }

                // Notify subscribers.
                OnEnrollmentModeChanged?.Invoke(this, new EnrollmentModeChangeEventArgs
                {
                    enrollmentModeSet = HSUtils.StringValueExtension.ToEnum<PlatformEnrollmentMode>(mode)
                });
            }
            catch (Exception e)
            {
                String strMessage = String.Empty;

                // Covers the validation failure above and the inner method's failure code.
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (e as HSUtils.CommonException).returnCode;
                    strMessage = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    // Covers a non-CommonException from the event value conversion or from a
                    // handler.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }
                    strMessage = "Exception occurred: " + e.Message + ".";
                }

                // logger
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                dllLogger?.Error(strMessage);
            }

            return callResult;
        }
        /// <summary>
        /// Under _guard, checks the mode string, the module and the delegate, then calls the export
        /// with the mode and log path. The export returns no buffer, so nothing needs freeing.
        /// </summary>
        protected override HSUtils.CommonReturnCode onCPPSwitchEnrollmentMode(String mode, String logFilePath)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            lock (_guard)
            {
                try
                {
                    // ** Sanity checks **;
                    if (String.IsNullOrEmpty(mode))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(CMSPlatformRes.ENROLLMODEINVALID, callResult);
                    }

                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_SwitchEnrollmentModeDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_SWITCHENROLLMENTMODE),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Any result other than HS_SUCCESS is treated as failure and returned
                    // unchanged.
                    callResult = 
                        (HSUtils.CommonReturnCode)_SwitchEnrollmentModeDelegate(mode, logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DLLMETHODFAILED, CMSPlatformRes.DLLEXPORT_SWITCHENROLLMENTMODE),
                            callResult);
                    }
                }
                catch (Exception e)
                {
                    String strMessage = String.Empty;

                    // The result is the code from the checks above or the export's failure code.
                    if (e.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (e as HSUtils.CommonException).returnCode;
                        strMessage = "Common Exception occurred: " + e.Message;
                    }
                    else
                    {
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }
                        strMessage = "Exception occurred: " + e.Message + ".";
                    }

                    // logger
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    // Logs to NLog only, like the public enrollment wrappers.
                    dllLogger?.Error(strMessage);
                }
            }

            return callResult;
        }

        /// <summary>
        /// This method gets platform Enrollment mode.
        /// </summary>
        /// <param name="outMode">Receives the current Enrollment Mode</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        public HSUtils.CommonReturnCode GetEnrollmentMode(out PlatformEnrollmentMode outMode, String logFilePath = null)
        {
            // Reads the mode string from the library and converts it with
            // StringValueExtension.ToEnum. outMode is NOTSET on every failure, including a
            // conversion that throws.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Assigned first because it is an out parameter; it stays NOTSET unless the conversion
            // below succeeds.
            outMode = PlatformEnrollmentMode.NOTSET;

            try
            {
                String modeString;
                // The inner method returns an empty string on failure, so modeString is converted
                // only after a success code.
                callResult = onCPPGetEnrollmentMode(out modeString, logFilePath);
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPGETENROLLMENTMODEFAILED, callResult);
                }

                // Converts the library's string to the enum. An unrecognised string ends in the
                // catch if ToEnum throws.
                outMode = HSUtils.StringValueExtension.ToEnum<PlatformEnrollmentMode>(modeString);
            }
            catch (Exception e)
            {
                String strMessage = String.Empty;

                // Reset so a failure code is never paired with a partly converted mode.
                outMode = PlatformEnrollmentMode.NOTSET;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (e as HSUtils.CommonException).returnCode;
                    strMessage = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    // A non-CommonException, such as one thrown by ToEnum, replaces HS_SUCCESS
                    // with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }
                    strMessage = "Exception occurred: " + e.Message + ".";
                }

                // logger
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                dllLogger?.Error(strMessage);
            }

            return callResult;
        }
        /// <summary>
        /// Uses the same buffer protocol as the other string exports: call, copy the ANSI string,
        /// and free it in finally, all under _guard. enrollmentMode is empty on failure.
        /// </summary>
        protected override HSUtils.CommonReturnCode onCPPGetEnrollmentMode(out String enrollmentMode, String logFilePath)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            enrollmentMode = String.Empty;

            // Stays zero if a check fails before the export call, so the finally block then has
            // nothing to free.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_GetEnrollmentModeDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_GETENROLLMENTMODE),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The export fills the pointer and length. Only an exact HS_SUCCESS is
                    // accepted.
                    callResult =
                        (HSUtils.CommonReturnCode)_GetEnrollmentModeDelegate(ref stringPtr, ref stringLength,
                            logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(CMSPlatformRes.DLLMETHODFAILED, CMSPlatformRes.DLLEXPORT_GETENROLLMENTMODE),
                            callResult);
                    }

                    // A zero pointer yields null from PtrToStringAnsi, which is turned into an
                    // empty string below.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    enrollmentMode = strTemp;
                }
                catch (Exception e)
                {
                    String strMessage = String.Empty;

                    // Cleared so no mode string is returned with a failure code.
                    enrollmentMode = String.Empty;

                    // Unlike the detection calls, negative codes are returned here without sign
                    // conversion.
                    if (e.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (e as HSUtils.CommonException).returnCode;
                        strMessage = "Common Exception occurred: " + e.Message;
                    }
                    else
                    {
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }
                        strMessage = "Exception occurred: " + e.Message + ".";
                    }

                    // logger
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    dllLogger?.Error(strMessage);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Runs after the copy and also after a failed export that still set a
                        // pointer.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            return callResult;
        }

        /// <summary>
        /// Get ATR Detection Mode
        /// </summary>
        /// <param name="ATRMode">receives ATR Mode</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        /// <returns>HSUtils.CommonReturnCode</returns>
        virtual public HSUtils.CommonReturnCode GetATRMiddlewareDetection(out String ATRMode, String logFilePath = null)
        {
            // Returns the raw mode string from the library without checking it against known
            // names. ATRMode is empty on failure.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            ATRMode = String.Empty;

            try
            {
                // Call the underlying C++ interface.
                callResult = OnCPPGetATRMiddlewareDetection(out ATRMode, logFilePath);
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPGETATRMIDDLEWAREDETECTIONFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Cleared so a failure code never comes with a mode string.
                ATRMode = String.Empty;

                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException reaches here, and it replaces only HS_SUCCESS
                    // with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);

            }

            return callResult;
        }
        /// <summary>
        /// Maps the two supported literal names back to their enum members, the reverse of the enum
        /// SetATRMiddlewareDetection overload. Any other string, including an empty one, yields
        /// HS_UNSUPPORTEDFEATURE and SCP_NOTSET.
        /// </summary>
        virtual public HSUtils.CommonReturnCode GetATRMiddlewareDetection(out SmartCardPlatformConfig.ATRMode outATRMode, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            // Held in a local and copied to the out parameter in finally, so it stays SCP_NOTSET
            // on every failure path.
            SmartCardPlatformConfig.ATRMode atrMode = SmartCardPlatformConfig.ATRMode.SCP_NOTSET;

            try
            {
                String strTemp = String.Empty;

                // Call the underlying C++ interface.
                callResult = OnCPPGetATRMiddlewareDetection(out strTemp, logFilePath);
                // A failure code from the inner call is raised before any string comparison.
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ONCPPGETATRMIDDLEWAREDETECTIONFAILED, callResult);
                }

                // Convert string to enum.
                if (strTemp == "PIVMINIDRIVER")
                {
                    // Exact, case-sensitive comparison; a string differing only in case goes to
                    // the unsupported branch.
                    atrMode = SmartCardPlatformConfig.ATRMode.SCP_PIVMINIDRIVER;
                }
                else if (strTemp == "GEMSAFE")
                {
                    atrMode = SmartCardPlatformConfig.ATRMode.SCP_GEMSAFE;
                }
                else
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(CMSPlatformRes.ATRMODEUNSUPPORTED, HSUtils.CommonReturnCode.HS_UNSUPPORTEDFEATURE);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Reset so a failure code is never paired with a mode.
                atrMode = SmartCardPlatformConfig.ATRMode.SCP_NOTSET;

                // Carries HS_UNSUPPORTEDFEATURE for an unknown string or the inner failure code.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }
            finally
            {
                // A single assignment covers the success, failure and exception paths.
                outATRMode = atrMode;
            }

            return callResult;
        }
        /// <summary>
        /// Calls the getter export under _guard and requires an exact HS_SUCCESS. It copies the
        /// mode string before the buffer is freed and makes negative failure codes positive in the
        /// catch.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPGetATRMiddlewareDetection(out String ATRMode, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            ATRMode = String.Empty;

            // Filled by the export and freed in finally only when it is non-zero.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_GetATRMiddlewareDetectionDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_GETATRMIDDLEWAREDETECTION),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The export returns its mode as a native string through the pointer and
                    // length.
                    callResult =
                        (HSUtils.CommonReturnCode) _GetATRMiddlewareDetectionDelegate(ref stringPtr, ref stringLength, logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_GETATRMIDDLEWAREDETECTION),
                            callResult);
                    }

                    // A zero pointer gives null, which becomes an empty string, so the enum
                    // overload then reports HS_UNSUPPORTEDFEATURE.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    ATRMode = strTemp;
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    ATRMode = String.Empty;

                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        Int32 ccValue = (Int32)((ex as HSUtils.CommonException).returnCode);
                        // For example, a native -5 comes back as 5. Positive codes and codes from
                        // the checks above are returned unchanged.
                        callResult = (HSUtils.CommonReturnCode)(ccValue < 0 ? Math.Abs(ccValue) : ccValue);
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException after the export succeeded replaces HS_SUCCESS
                        // with HS_FAILURE.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Runs under _guard after the copy, and also when the export failed but
                        // set a pointer.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            return callResult;

        }

        /// <summary>
        /// Detect the availability of Identity Agent
        /// </summary>
        /// <param name="JSON">Receives detection results as JSON</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        virtual public HSUtils.CommonReturnCode DetectIdentityAgent(out String JSON, String logFilePath = null)
        {
            // Treats only negative codes from the inner call as failure, so any non-negative code
            // is returned together with the JSON. The inner method returns a native negative code
            // unchanged, unlike the middleware detection calls, which make codes positive.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            try
            {
                callResult = OnCPPDetectIdentityAgent(out JSON, logFilePath);
                // For example, a native -4 comes back from OnCPPDetectIdentityAgent as -4 and is
                // raised here, while a native 1 is returned as 1 with its JSON.
                if ((Int32)callResult < 0)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.ONCPPDETECTIDENTITYAGENTFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Cleared so no JSON is returned with a negative or general failure code.
                JSON = String.Empty;

                // Positive codes from the inner checks, such as HS_EMBEDDEDDLLNOTINITIALIZED, are
                // not raised here, because only negative codes are. Such codes are returned as
                // they are, with an empty string.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException reaches here, and it replaces only HS_SUCCESS
                    // with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;
        }
        /// <summary>
        /// Accepts any non-negative native result as success and returns it unchanged. Callers may
        /// therefore receive positive codes other than HS_SUCCESS along with the JSON.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPDetectIdentityAgent(out String JSON, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            JSON = String.Empty;

            // Zero until the export fills it; the finally block frees it only when it is non-zero.
            IntPtr stringPtr = IntPtr.Zero;
            UInt32 stringLength = 0;
            String strTemp = String.Empty;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_DetectIdentityAgentDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_DETECTIDENTITYAGENT),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // Sanity check.
                    if (_FreeStringDataDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_FREESTRINGDATA),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    callResult =
                        (HSUtils.CommonReturnCode) _DetectIdentityAgentDelegate(ref stringPtr, ref stringLength, logFilePath);
                    // Only negative results are failures. A positive result skips the throw, and
                    // the JSON is still read below.
                    if ((Int32)callResult < 0)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_DETECTIDENTITYAGENT),
                            callResult);
                    }

                    // Read for every non-negative result. A zero pointer gives an empty string.
                    strTemp = Marshal.PtrToStringAnsi(stringPtr);
                    if (strTemp == null)
                        strTemp = String.Empty;
                    JSON = strTemp;
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    JSON = String.Empty;

                    // Returns the CommonException code without sign conversion, so native failures
                    // stay negative for the public wrapper's check.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException replaces only HS_SUCCESS with HS_FAILURE. A
                        // positive native code already in callResult is kept.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
                finally
                {
                    // Release unsafe buffer.
                    if ((_FreeStringDataDelegate != null) && (stringPtr != IntPtr.Zero))
                    {
                        // Runs under _guard after the copy and frees any buffer the export set,
                        // whatever its result.
                        _FreeStringDataDelegate(ref stringPtr);
                    }
                }
            }

            return callResult;
        }

        /// <summary>
        /// Turn Spring Check
        /// </summary>
        /// <param name="onOff">(true = on/ false = off)</param>
        /// <param name="logFilePath">Specifies the path to the log file</param>
        public HSUtils.CommonReturnCode SetIdentityAgentSpringCheck(Boolean onOff, String logFilePath = null)
        {
            // Forwards the on/off flag to the inner method. Any code other than HS_SUCCESS is
            // logged with the spring-check message and returned unchanged.
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            try
            {
                // The inner method returns codes rather than throwing, so this check decides
                // whether the failure path runs.
                callResult = OnCPPSetIdentityAgentSpringCheck(onOff, logFilePath);
                if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                {
                    // Throw the exception.
                    throw new HSUtils.CommonException(
                        CMSPlatformRes.ONCPPSETIDENTITYAGENTSPRINCHECKFAILED, callResult);
                }
            }
            catch (Exception ex)
            {
                String strMessage = String.Empty;

                // Carries the inner failure code raised above.
                if (ex.GetType() == typeof(HSUtils.CommonException))
                {
                    callResult = (ex as HSUtils.CommonException).returnCode;
                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                }
                else
                {
                    // Only a non-CommonException reaches here, and it replaces only HS_SUCCESS
                    // with HS_FAILURE.
                    if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                    }

                    strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                }

                // Log the exception.
                NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                if (dllLogger != null)
                {
                    dllLogger.Error(strMessage);
                }

                // Write to console.
                HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
            }

            return callResult;
        }
        /// <summary>
        /// Calls the spring-check export under _guard with the Boolean and log path as given. The
        /// export returns no buffer, so nothing is freed, and only an exact HS_SUCCESS counts as
        /// success.
        /// </summary>
        protected override HSUtils.CommonReturnCode OnCPPSetIdentityAgentSpringCheck(Boolean onOff, String logFilePath = null)
        {
            HSUtils.CommonReturnCode callResult = HSUtils.CommonReturnCode.HS_SUCCESS;

            lock (_guard)
            {
                try
                {
                    // Sanity check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded == false))
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            CMSPlatformRes.CMSDLLNOTINITIALIZED, HSUtils.CommonReturnCode.HS_EMBEDDEDDLLNOTINITIALIZED);
                    }

                    // Sanity check.
                    if (_SetIdentityAgentSpringCheckDelegate == null)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DELEGATETOCPPFUNCINVALID,
                                CMSPlatformRes.DLLEXPORT_SETATRMIDDLEWAREDETECTION),
                            HSUtils.CommonReturnCode.HS_INVALIDPARAMETER);
                    }

                    // The Boolean is passed straight to the delegate, and the integer result is
                    // cast to CommonReturnCode without sign conversion.
                    callResult =
                        (HSUtils.CommonReturnCode) _SetIdentityAgentSpringCheckDelegate(onOff, logFilePath);
                    if (callResult != HSUtils.CommonReturnCode.HS_SUCCESS)
                    {
                        // Throw the exception.
                        throw new HSUtils.CommonException(
                            String.Format(
                                CMSPlatformRes.DLLMETHODFAILED,
                                CMSPlatformRes.DLLEXPORT_SETIASPRINGCHECK),
                            callResult);
                    }
                }
                catch (Exception ex)
                {
                    String strMessage = String.Empty;

                    // The result is the code from the module and delegate checks or the export's
                    // own failure code.
                    if (ex.GetType() == typeof(HSUtils.CommonException))
                    {
                        callResult = (ex as HSUtils.CommonException).returnCode;
                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A non-CommonException replaces only HS_SUCCESS with HS_FAILURE.
                        if (callResult == HSUtils.CommonReturnCode.HS_SUCCESS)
                        {
                            callResult = HSUtils.CommonReturnCode.HS_FAILURE;
                        }

                        strMessage = HSUtils.Utilities.__FUNCTION__ + " : Exception occurred - " + ex.Message;
                    }

                    // Log the exception.
                    NLog.Logger dllLogger = NLog.LogManager.GetCurrentClassLogger();
                    if (dllLogger != null)
                    {
                        dllLogger.Error(strMessage);
                    }

                    // Write to console.
                    HSUtils.Utilities.DebugConsoleEntry(strMessage, true);
                }
            }

            // HS_SUCCESS when the flag was applied, otherwise the code from the checks or the
            // export.
            return callResult;
        }
        
        #endregion
    }
}
