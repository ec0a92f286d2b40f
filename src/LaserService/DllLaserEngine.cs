using Newtonsoft.Json;
using System.IO;
using VideoDetection;
using System.Runtime.InteropServices;
using DllExport;
using LaserService.Model;
using static VideoDetection.SGrabber;

namespace LaserService
{
    /// <summary>
    /// Flat export layer for the host engine: every entry point takes and returns only doubles and
    /// strings, so flags arrive as doubles compared against 1.0 and status codes leave as doubles
    /// holding the integer StatusCode value.
    /// </summary>
    public class DllLaserEngine
    {
        /// <summary>
        /// Shared by every export; stays null until Init runs, and every other call that needs it
        /// falls back to a default result instead of throwing.
        /// </summary>
        public static LaserEngine Engine = null;

        [DllExport("KillService", CallingConvention.StdCall)]
        public static double KillService(string serviceName)
        {
            // Before Init, the host receives the numeric value of GRABBER_NotExist rather than an
            // exception; the other numeric wrappers follow the same rule.
            return (int)(Engine?.KillService(serviceName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("SaveTextFile", CallingConvention.StdCall)]
        public static double SaveTextFile(string fileName, string text)
        {
            return (int)(Engine?.SaveTextFile(fileName, text) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("LoadConfiguration", CallingConvention.StdCall)]
        public static string LoadConfiguration(string fileName)
        {
            // String-returning exports fall back to an empty string when no engine exists, so the
            // host must treat "" as "nothing available".
            return Engine?.LoadConfiguration(fileName) ?? "";
        }

        [DllExport("SaveConfiguration", CallingConvention.StdCall)]
        public static double SaveConfiguration(string data, string fileName)
        {
            return (int)(Engine?.SaveConfiguration(data, fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("DrawDetectionZone", CallingConvention.StdCall)]
        public static double DrawDetectionZone(double active)
        {
            // Only an exact 1.0 switches the zone on; any other value, including 2 or 0.5, counts
            // as off.
            return (int)(Engine?.DrawDetectionZone(active==1.0) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("Init", CallingConvention.StdCall)]
        public static double Init(double checkRegistrationResult)
        {
            // Each call replaces the previous engine without stopping it, so calling Init again
            // starts from a fresh engine.
            Engine = new LaserEngine();
            return (int)Engine.CreateGrabber(checkRegistrationResult == 1.0);
        }

        [DllExport("GetDetectionZone", CallingConvention.StdCall)]
        public static string GetDetectionZone()
        {
            return Engine?.GetDetectionZone() ?? "";
        }

        [DllExport("SetDetectionZone", CallingConvention.StdCall)]
        public static double SetDetectionZone(string data, string fileName)
        {
            // Parsing happens before the engine check, so malformed JSON throws here even when no
            // engine exists.
            var originalPoints = JsonConvert.DeserializeObject<SPoint[]>(data);
            return (int)(Engine?.SetDetectionZone(originalPoints, fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("PrepareGrabber", CallingConvention.StdCall)]
        public static double PrepareGrabber(string fileName)
        {
            return (int)(Engine?.PrepareGrabber(fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("PrepareGrabberExt", CallingConvention.StdCall)]
        public static double PrepareGrabberExt(string data, string fileName)
        {
            return (int)(Engine?.PrepareGrabberExt(data, fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("StartPreview", CallingConvention.StdCall)]
        public static double StartPreview(string camera)
        {
            return (int)(Engine?.StartPreview(camera) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("StopPreview", CallingConvention.StdCall)]
        public static double StopPreview()
        {
            return (int)(Engine?.StopPreview() ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("WriteScreenshot", CallingConvention.StdCall)]
        public static string WriteScreenshot()
        {
            return Engine?.WriteScreenshot() ?? "";
        }

        [DllExport("AdjustmentStart", CallingConvention.StdCall)]
        public static double AdjustmentStart(string fileName)
        {
            return (int)(Engine?.AdjustmentStart(fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("AdjustmentStop", CallingConvention.StdCall)]
        public static double AdjustmentStop(string fileName)
        {
            return (int)(Engine?.AdjustmentStop(fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("GetSXSY", CallingConvention.StdCall)]
        public static string GetSXSY()
        {
            return Engine?.GetXYCorrection() ?? "";
        }

        [DllExport("GetXY", CallingConvention.StdCall)]
        public static string GetXY()
        {
            return Engine?.GetXY() ?? "";
        }

        [DllExport("GetXYExt", CallingConvention.StdCall)]
        public static string GetXYExt(double x, double y, double sx, double sy)
        {
            // Coordinates are truncated toward zero by the cast, so 12.9 becomes 12 and -0.7
            // becomes 0.
            return Engine?.GetXYExt((int)x, (int)y, (int)sx, (int)sy) ?? "";
        }

        [DllExport("SetSXSY", CallingConvention.StdCall)]
        public static double SetSXSY(double sx, double sy)
        {
            return (int)(Engine?.SetXYCorrection((int)sx, (int)sy) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("SetSXSYByCrossPoint", CallingConvention.StdCall)]
        public static string SetSXSYByCrossPoint(double sx, double sy, double x, double y)
        {
            return Engine?.SetXYCorrectionByCrossPoint((int)sx, (int)sy, (int)x, (int)y) ?? "";
        }

        [DllExport("CalibrationStart", CallingConvention.StdCall)]
        public static double CalibrationStart(string data, string fileName)
        {
            return (int)(Engine?.CalibrationStart(data, fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("CalibrationShot", CallingConvention.StdCall)]
        public static double CalibrationShot(double step)
        {
            // The step index is truncated the same way, so the host should pass whole numbers.
            return (int)(Engine?.CalibrationShot((int)step) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("CalibrationEnd", CallingConvention.StdCall)]
        public static double CalibrationEnd(double cannyIndex, string fileName)
        {
            return (int)(Engine?.CalibrationEnd((int)cannyIndex, fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("GetBrightness", CallingConvention.StdCall)]
        public static string GetBrightness()
        {
            return Engine?.GetBrightness() ?? "";
        }

        [DllExport("ResetBrightness", CallingConvention.StdCall)]
        public static double ResetBrightness()
        {
            // With no engine this returns 0 rather than GRABBER_NotExist, so 0 cannot be taken as
            // proof that the engine ran.
            return Engine?.ResetBrightness() ?? 0;
        }

        [DllExport("GetContrast", CallingConvention.StdCall)]
        public static string GetContrast()
        {
            return Engine?.GetContrast() ?? "";
        }

        [DllExport("ResetContrast", CallingConvention.StdCall)]
        public static double ResetContrast()
        {
            return Engine?.ResetContrast() ?? 0;
        }

        [DllExport("SetVideoQuality", CallingConvention.StdCall)]
        public static double SetVideoQuality(double brightness, double autoBrightness, double contrast, double autoContrast)
        {
            return (int)(Engine?.SetVideoQuality((int)brightness, autoBrightness == 1, (int)contrast, autoContrast == 1) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("GetCameraList", CallingConvention.StdCall)]
        public static string GetCameraList()
        {
            return Engine?.GetCameraList() ?? "";
        }

        [DllExport("GetResolutionList", CallingConvention.StdCall)]
        public static string GetResolutionList(string camera)
        {
            return Engine?.GetResolutionList(camera) ?? "";
        }

        [DllExport("GetResolutionIndex", CallingConvention.StdCall)]
        public static double GetResolutionIndex()
        {
            // -1 marks "no engine"; a valid index from the engine is assumed to be zero or
            // greater.
            return Engine?.GetResolutionIndex() ?? -1;
        }

        [DllExport("GetResolution", CallingConvention.StdCall)]
        public static string GetResolution()
        {
            // The explicit null check is needed because serializing a null result would give
            // "null" instead of the empty string the host expects.
            return Engine != null ? JsonConvert.SerializeObject(Engine.GetResolution()) : "";
        }

        [DllExport("SetResolution", CallingConvention.StdCall)]
        public static double SetResolution(double resolutionIndex)
        {
            return (int)(Engine?.SetResolution((int)resolutionIndex) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("LoadCameraConfiguration", CallingConvention.StdCall)]
        public static double LoadCameraConfiguration(string camera)
        {
            return (int)(Engine?.LoadCameraConfiguration(camera) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("SaveCameraConfiguration", CallingConvention.StdCall)]
        public static double SaveCameraConfiguration(string camera)
        {
            return (int)(Engine?.SaveCameraConfiguration(camera) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("SetDebugFileName", CallingConvention.StdCall)]
        public static void SetDebugFileName(string fileName, double delete)
        {
            // A failed delete is ignored so that the debug file name is still set even if the old
            // file is locked or the path is bad.
            try
            {
                if (delete != 0 && File.Exists(fileName)) File.Delete(fileName);
            }
            catch { }
            // Static, so the name applies to every engine and can be set before Init.
            LaserEngine.DebugFileName = fileName;
        }

        [DllExport("ShootingStart", CallingConvention.StdCall)]
        public static double ShootingStart(string fileName)
        {
            return (int)(Engine?.ShootingStart(fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("ShootingStop", CallingConvention.StdCall)]
        public static double ShootingStop(string fileName)
        {
            return (int)(Engine?.ShootingStop(fileName) ?? StatusCode.GRABBER_NotExist);
        }

        [DllExport("GetDisplayParams", CallingConvention.StdCall)]
        public static string GetDisplayParams(double displayNumber)
        {
            // Display numbers are 1-based: displayNumber 1 maps to AllScreens[0]. A fractional
            // value such as 1.5 never equals i + 1, so it returns "".
            if(System.Windows.Forms.Screen.AllScreens != null && System.Windows.Forms.Screen.AllScreens.Length > 0)
                for (int i = 0; i < System.Windows.Forms.Screen.AllScreens.Length; i++)
                    if(i == displayNumber - 1)
                        return JsonConvert.SerializeObject(new SBounds(System.Windows.Forms.Screen.AllScreens[i].Bounds));
            // Out-of-range numbers, including 0 and negatives, end here with an empty string.
            return "";
        }

        [DllExport("GetDisplayNumber", CallingConvention.StdCall)]
        public static double GetDisplayNumber()
        {
            // The count matches the highest valid argument for GetDisplayParams.
            return System.Windows.Forms.Screen.AllScreens?.Length ?? 0;
        }
    }
}
