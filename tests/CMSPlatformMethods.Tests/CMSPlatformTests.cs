/*
 * Checks CMSPlatform end to end: the singleton's lifetime, file version lookup, middleware and
 * identity agent detection, and the ATR and enrollment setters with their events. The constructor
 * deletes the registry folder and Dispose destroys the instance, so every test starts with a fresh
 * instance, no installed middlewares and no stored mode. Tests that need middlewares write them
 * with InstallMiddlewares before calling a job, and the setter tests read NOTSET or an empty ATR
 * mode first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CMSPlatformMethods;
using HSUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartCardPlatformConfig;
using Xunit;

// The jobs share one process-wide singleton and one native library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMSPlatformMethods.Tests
{
    /// <summary>
    /// Runs each job of CMSPlatform as a caller does, through GetInstance and the platform stand-in,
    /// whose machine state lives in registry/ under the working directory.
    /// </summary>
    public class CMSPlatformTests : IDisposable
    {
        /// <summary>
        /// One semicolon-separated record per middleware. The assertions show the first field
        /// becoming the UUID and dictionary key, then Name, Publisher, DisplayVersion as the fifth
        /// field, VersionMajor and VersionMinor as the sixth and seventh, and BuildNo as the last.
        /// </summary>
        private const String Generic = "{11111111-AAAA-4000-8000-000000000001};Generic Middleware;Generic Inc.;Gen1;1.0;1;0;0;10";
        private const String Oberthur = "{22222222-BBBB-4000-8000-000000000002};AuthentIC Webpack;Oberthur Technologies;Gen2;4.6;4;6;1;202";
        private const String IdentityAgent = "{33333333-CCCC-4000-8000-000000000003};Identity Agent;ID Vendor;Gen3;2.5;2;5;3;77";

        /// <summary>
        /// Resolved from the working directory; xUnit builds a new object for each test, so every
        /// test wipes and reuses this same folder.
        /// </summary>
        private readonly String _registry = Path.Combine(Directory.GetCurrentDirectory(), "registry");

        public CMSPlatformTests()
        {
            if (Directory.Exists(_registry))
                Directory.Delete(_registry, true);
        }

        public void Dispose()
        {
            CMSPlatform.DestroyInstance();
        }

        /// <summary>
        /// Creates the folder first, because the constructor may have removed it, then overwrites
        /// the file with one record per line.
        /// </summary>
        private void InstallMiddlewares(params String[] lines)
        {
            Directory.CreateDirectory(_registry);
            File.WriteAllLines(Path.Combine(_registry, "middlewares"), lines);
        }

        [Fact]
        public void GetInstanceLoadsTheLibraryAndDestroyInstanceUnloadsIt()
        {
            CMSPlatform first = CMSPlatform.GetInstance;
            Assert.Equal("Platform64.dll", first.ActiveLibrary);
            Assert.Same(first, CMSPlatform.GetInstance);

            // The old reference stays usable after destroy but reports an empty ActiveLibrary, and
            // the next GetInstance builds a different object.
            Assert.Equal(CommonReturnCode.HS_SUCCESS, CMSPlatform.DestroyInstance());
            Assert.Equal(String.Empty, first.ActiveLibrary);

            CMSPlatform second = CMSPlatform.GetInstance;
            Assert.NotSame(first, second);
            Assert.Equal("Platform64.dll", second.ActiveLibrary);
        }

        [Fact]
        public void GetInstanceThrowsOnEveryCallWhileTheLibraryIsMissingThenLoadsIt()
        {
            // Destroying first forces GetInstance to load the library again, so it meets the
            // renamed file.
            CMSPlatform.DestroyInstance();
            String library = Path.Combine(AppContext.BaseDirectory, "Platform64.dll");
            File.Move(library, library + ".away");
            try
            {
                // Two rounds show a failed load is not cached: each call retries and throws again.
                for (Int32 call = 0; call < 2; call++)
                {
                    CommonException thrown = Assert.Throws<CommonException>(() => CMSPlatform.GetInstance);
                    Assert.Equal(CommonReturnCode.HS_LOADLIBRARYFAILED, thrown.returnCode);
                }
            }
            finally
            {
                // The finally restores the library even when an assertion fails; otherwise every
                // later test would fail to load it.
                File.Move(library + ".away", library);
            }

            Assert.Equal("Platform64.dll", CMSPlatform.GetInstance.ActiveLibrary);
        }

        [Fact]
        public void GetFileVersionReadsTheVersionResource()
        {
            // Json.NET's assembly serves as a file known to carry a version resource, and
            // FileVersionInfo supplies the expected text.
            String path = typeof(JsonConvert).Assembly.Location;

            Assert.Equal(CommonReturnCode.HS_SUCCESS, CMSPlatform.GetInstance.GetFileVersion(path, out String version));
            Assert.Equal(FileVersionInfo.GetVersionInfo(path).FileVersion, version);
        }

        [Fact]
        public void GetFileVersionFailsOnABlankPathAMissingFileAndAFileWithoutVersion()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;
            // Installed only so the third call has an existing file without a version resource.
            InstallMiddlewares(Generic);

            // Whitespace is refused as an invalid parameter, the other two cases only have to
            // fail, and all three leave version empty, not null.
            Assert.Equal(CommonReturnCode.HS_PARAMETERINVALID, platform.GetFileVersion("  ", out String version));
            Assert.Equal(String.Empty, version);
            Assert.NotEqual(CommonReturnCode.HS_SUCCESS, platform.GetFileVersion(Path.Combine(_registry, "missing.dll"), out version));
            Assert.Equal(String.Empty, version);
            Assert.NotEqual(CommonReturnCode.HS_SUCCESS, platform.GetFileVersion(Path.Combine(_registry, "middlewares"), out version));
            Assert.Equal(String.Empty, version);
        }

        [Fact]
        public void SupportedMiddlewareDetectionListsEveryInstalledMiddleware()
        {
            InstallMiddlewares(Generic, Oberthur);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, CMSPlatform.GetInstance.SupportedMiddlewareDetection(out String json));
            DetectedMiddlewares detected = JsonConvert.DeserializeObject<DetectedMiddlewares>(json);

            // Records are keyed by UUID with braces. Detected is the string "true", BuildNo stays
            // text, and the version parts are numbers.
            Assert.Equal(2, detected.Middlewares.Count);
            MiddlewareDetails oberthur = detected.Middlewares["{22222222-BBBB-4000-8000-000000000002}"];
            Assert.Equal("true", oberthur.Detected);
            Assert.Equal("AuthentIC Webpack", oberthur.Name);
            Assert.Equal("Oberthur Technologies", oberthur.Publisher);
            Assert.Equal(4, oberthur.VersionMajor);
            Assert.Equal(6, oberthur.VersionMinor);
            Assert.Equal("202", oberthur.BuildNo);
            Assert.Equal("Generic Middleware", detected.Middlewares["{11111111-AAAA-4000-8000-000000000001}"].Name);
        }

        [Fact]
        public void OberthurMiddlewareDetectionFindsTheOberthurEntry()
        {
            InstallMiddlewares(Generic, Oberthur);
            CMSPlatform platform = CMSPlatform.GetInstance;

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.OberthurMiddlewareDetection(out OTMWDetection detection));
            Assert.Equal("true", detection.OTMiddlewareDetails.Detected);
            Assert.Equal("{22222222-BBBB-4000-8000-000000000002}", detection.OTMiddlewareDetails.UUID);
            Assert.Equal("4.6", detection.OTMiddlewareDetails.DisplayVersion);

            // The JSON overload returns the same details under the OTMiddleware key.
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.OberthurMiddlewareDetection(out String json));
            Assert.Equal("AuthentIC Webpack", (String)JObject.Parse(json)["OTMiddleware"]["Name"]);
        }

        [Fact]
        public void OberthurMiddlewareDetectionWithoutOberthurGivesPinCancelledAndNotDetected()
        {
            InstallMiddlewares(Generic, IdentityAgent);
            CMSPlatform platform = CMSPlatform.GetInstance;

            // Without a matching record the job returns HS_PINCANCELLED, yet still fills the
            // details with Detected "false" and a null UUID.
            Assert.Equal(CommonReturnCode.HS_PINCANCELLED, platform.OberthurMiddlewareDetection(out OTMWDetection detection));
            Assert.Equal("false", detection.OTMiddlewareDetails.Detected);
            Assert.Null(detection.OTMiddlewareDetails.UUID);

            Assert.Equal(CommonReturnCode.HS_PINCANCELLED, platform.OberthurMiddlewareDetection(out String json));
            Assert.Equal("false", (String)JObject.Parse(json)["OTMiddleware"]["Detected"]);
        }

        [Fact]
        public void DetectIdentityAgentFindsTheAgentWithSpringCheckOff()
        {
            InstallMiddlewares(Generic, IdentityAgent);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, CMSPlatform.GetInstance.DetectIdentityAgent(out String json));
            JObject result = JObject.Parse(json);
            Assert.Equal("true", (String)result["IdentityAgent"]["Detected"]);
            Assert.Equal("Identity Agent", (String)result["IdentityAgent"]["Name"]);
            Assert.Equal(2, (Int32)result["IdentityAgent"]["VersionMajor"]);
            // OFF, because the spring check was never set in this fresh state.
            Assert.Equal("OFF", (String)result["SpringCheck"]);
        }

        [Fact]
        public void SetIdentityAgentSpringCheckIsSeenByDetectIdentityAgent()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SetIdentityAgentSpringCheck(true));
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.DetectIdentityAgent(out String json));
            JObject result = JObject.Parse(json);
            Assert.Equal("ON", (String)result["SpringCheck"]);
            // No middlewares are installed, so the agent is not detected, although the call
            // succeeds and reports ON.
            Assert.Equal("false", (String)result["IdentityAgent"]["Detected"]);
        }

        [Fact]
        public void SetATRMiddlewareDetectionStoresTheModeAndRaisesTheEvent()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;
            List<ATRMode> raised = new List<ATRMode>();
            platform.OnATRModeChanged += (sender, e) => raised.Add(e.AtrModeSet);

            // With no stored mode, the string getter succeeds and returns an empty string.
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetATRMiddlewareDetection(out String mode));
            Assert.Equal(String.Empty, mode);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SetATRMiddlewareDetection(ATRMode.SCP_GEMSAFE));
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetATRMiddlewareDetection(out mode));
            // The string getter drops the SCP_ prefix, while the enum getter maps the text back to
            // ATRMode.
            Assert.Equal("GEMSAFE", mode);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SetATRMiddlewareDetection("PIVMINIDRIVER"));
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetATRMiddlewareDetection(out ATRMode atrMode));
            Assert.Equal(ATRMode.SCP_PIVMINIDRIVER, atrMode);

            Assert.Equal(new[] { ATRMode.SCP_GEMSAFE, ATRMode.SCP_PIVMINIDRIVER }, raised);
        }

        [Fact]
        public void SetATRMiddlewareDetectionRefusesNotSetAndUnknownModesWithoutEvent()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;
            // A valid mode is stored before subscribing, so the checks below can show that refused
            // modes leave it unchanged and raise no event.
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SetATRMiddlewareDetection("GEMSAFE"));
            Int32 raised = 0;
            platform.OnATRModeChanged += (sender, e) => raised++;

            // SCP_NOTSET is refused as an invalid parameter; an unknown text only has to fail with
            // some non-success code.
            Assert.Equal(CommonReturnCode.HS_PARAMETERINVALID, platform.SetATRMiddlewareDetection(ATRMode.SCP_NOTSET));
            Assert.NotEqual(CommonReturnCode.HS_SUCCESS, platform.SetATRMiddlewareDetection("SMARTCARD"));

            Assert.Equal(0, raised);
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetATRMiddlewareDetection(out ATRMode atrMode));
            Assert.Equal(ATRMode.SCP_GEMSAFE, atrMode);
        }

        [Fact]
        public void SwitchEnrollmentModeStoresTheModeAndRaisesTheEvent()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;
            List<PlatformEnrollmentMode> raised = new List<PlatformEnrollmentMode>();
            platform.OnEnrollmentModeChanged += (sender, e) => raised.Add(e.enrollmentModeSet);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetEnrollmentMode(out PlatformEnrollmentMode mode));
            Assert.Equal(PlatformEnrollmentMode.NOTSET, mode);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SwitchEnrollmentMode(PlatformEnrollmentMode.COMPATIBILITY));
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetEnrollmentMode(out mode));
            Assert.Equal(PlatformEnrollmentMode.COMPATIBILITY, mode);

            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.SwitchEnrollmentMode("AGILE"));
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetEnrollmentMode(out mode));
            Assert.Equal(PlatformEnrollmentMode.AGILE, mode);

            // Exactly one event per successful switch, in call order, whether the mode came as an
            // enum or as text.
            Assert.Equal(new[] { PlatformEnrollmentMode.COMPATIBILITY, PlatformEnrollmentMode.AGILE }, raised);
        }

        [Fact]
        public void SwitchEnrollmentModeRefusesAnUnknownText()
        {
            CMSPlatform platform = CMSPlatform.GetInstance;
            Int32 raised = 0;
            platform.OnEnrollmentModeChanged += (sender, e) => raised++;

            // The unknown text raises no event and leaves the fresh NOTSET mode in place.
            Assert.Equal(CommonReturnCode.HS_PARAMETERINVALID, platform.SwitchEnrollmentMode("HYBRID"));

            Assert.Equal(0, raised);
            Assert.Equal(CommonReturnCode.HS_SUCCESS, platform.GetEnrollmentMode(out PlatformEnrollmentMode mode));
            Assert.Equal(PlatformEnrollmentMode.NOTSET, mode);
        }
    }
}
