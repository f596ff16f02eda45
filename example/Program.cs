/*
 * Drives the CMSPlatform singleton through every job once, taking a file path, an ATR mode and an
 * enrollment mode from the command line and printing each return code with its result. A missing
 * argument becomes an empty string and is passed on unchanged, so the library's own checks decide
 * what happens to it. The two event handlers are attached before the two setters so that
 * successful changes get printed. The instance is destroyed last, so a later GetInstance would
 * load the library again.
 */
using System;
using CMSPlatformMethods;
using HSUtils;
using Newtonsoft.Json;

namespace CMSPlatformExample
{
    /// <summary>
    /// Runs every job of the library as a caller does. Arguments: a file path, an ATR detection mode
    /// and an enrollment mode, e.g. "Newtonsoft.Json.dll GEMSAFE AGILE".
    /// </summary>
    class Program
    {
        static void Main(String[] args)
        {
            String filePath = args.Length > 0 ? args[0] : String.Empty;
            String atrMode = args.Length > 1 ? args[1] : String.Empty;
            String enrollmentMode = args.Length > 2 ? args[2] : String.Empty;

            CMSPlatform platform = CMSPlatform.GetInstance;
            Console.WriteLine("ActiveLibrary: " + platform.ActiveLibrary);

            CommonReturnCode code = platform.GetFileVersion(filePath, out String version);
            Console.WriteLine($"GetFileVersion [{code}]: {version}");

            code = platform.SupportedMiddlewareDetection(out String json);
            // The fallback replaces a null deserialization result, so detected itself is never
            // null in the lines below.
            DetectedMiddlewares detected = JsonConvert.DeserializeObject<DetectedMiddlewares>(json) ?? new DetectedMiddlewares();
            Console.WriteLine($"SupportedMiddlewareDetection [{code}]: {detected.Middlewares.Count} found");
            foreach (MiddlewareDetails middleware in detected.Middlewares.Values)
            {
                Console.WriteLine($"  {middleware.UUID}: {middleware.Name} {middleware.DisplayVersion} ({middleware.Publisher}, {middleware.Platform})");
            }

            code = platform.OberthurMiddlewareDetection(out OTMWDetection oberthur);
            // The null-conditional operators keep the line printing when the out value or its
            // details are null, showing empty text for each missing part.
            OTMiddlewareDetails details = oberthur?.OTMiddlewareDetails;
            Console.WriteLine($"OberthurMiddlewareDetection [{code}]: detected {details?.Detected} {details?.Name} {details?.DisplayVersion}");

            code = platform.SetIdentityAgentSpringCheck(true);
            Console.WriteLine($"SetIdentityAgentSpringCheck(true) [{code}]");

            code = platform.DetectIdentityAgent(out json);
            Console.WriteLine($"DetectIdentityAgent [{code}]: {json}");

            platform.OnATRModeChanged += (sender, e) => Console.WriteLine("OnATRModeChanged: " + e.AtrModeSet);
            platform.OnEnrollmentModeChanged += (sender, e) => Console.WriteLine("OnEnrollmentModeChanged: " + e.enrollmentModeSet);

            code = platform.SetATRMiddlewareDetection(atrMode);
            Console.WriteLine($"SetATRMiddlewareDetection({atrMode}) [{code}]");
            // Reads back what the library holds, so after a refused atrMode this prints the mode
            // stored earlier, not the argument.
            code = platform.GetATRMiddlewareDetection(out SmartCardPlatformConfig.ATRMode currentATRMode);
            Console.WriteLine($"GetATRMiddlewareDetection [{code}]: {currentATRMode}");

            code = platform.SwitchEnrollmentMode(enrollmentMode);
            Console.WriteLine($"SwitchEnrollmentMode({enrollmentMode}) [{code}]");
            code = platform.GetEnrollmentMode(out PlatformEnrollmentMode currentEnrollmentMode);
            Console.WriteLine($"GetEnrollmentMode [{code}]: {currentEnrollmentMode}");

            Console.WriteLine($"DestroyInstance [{CMSPlatform.DestroyInstance()}]");
        }
    }
}
