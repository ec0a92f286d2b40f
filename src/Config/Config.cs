using System;
using Newtonsoft.Json;
using System.IO;
using VideoDetection;

namespace Config
{
    public static class Constants
    {
        public const string DefaultConfigFileName    = "TheDefender2.cfg";
        public const string AppName                  = "TheDefender2";
        public const int    DefaultTargetScreenWidth = 238;
        public const int    DefaultTargetScreenHeight= 178;
        public const int    DefaultDistanceToScreen  = 300;
        public const int    DefaultCPULoad           = 2;
        public const int    DefaultIndexCanny        = 2;
        /// <summary>
        /// Settings live under LocalApplicationData in the TheDefender2 subfolder.
        /// </summary>
        public static readonly string APPDIR = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
                   
    public class AppConfig
    {
        public string Camera { get; set; }
        public int CPULoad { get; set; }
        public DetectionParam Logic { get; set; }
        public DetectionZone Zone { get; set; }
        public int TargetScreenWidth { get; set; }
        public int TargetScreenHeight { get; set; }
        public int DistanceToScreen { get; set; }

        public string FileName { get; set; }

        public AppConfig()
        {
            DefaultInit();
        }

        public AppConfig(string fileName) : this()
        {
            // Only the file name part is kept, so any given directory is ignored.
            if (!String.IsNullOrEmpty(fileName)) FileName = Constants.APPDIR + "\\" + Constants.AppName + "\\" + Path.GetFileName(fileName);
        }

        // Для инициализации после отсутствия или невозможности чтения настроек камеры
        public void CreateInit(string fileName)
        {
            FileName = fileName;
            if (Zone == null) Zone = new DetectionZone();
            if (Zone.Coordinates == null || Zone.Coordinates.Length == 0) Zone.Coordinates = new SPoint[4];
        }

        public void DefaultInit()
        {
            Init(null, Constants.DefaultCPULoad, new DetectionParam(), new DetectionZone(), Constants.DefaultTargetScreenWidth, Constants.DefaultTargetScreenHeight, Constants.DefaultDistanceToScreen);
        }

        public void Init(string camera, int cpuLoad, DetectionParam logic, DetectionZone zone, int targetScreenWidth, int targetScreenHeight, int distanceToScreen)
        {
            Camera = camera;
            CPULoad = cpuLoad;
            Logic = logic;
            Zone = zone;
            TargetScreenWidth = targetScreenWidth;
            TargetScreenHeight = targetScreenHeight;
            DistanceToScreen = distanceToScreen;
        }

        public bool Save(string fileName = null)
        {
            if (String.IsNullOrEmpty(fileName)) fileName = FileName ?? Constants.DefaultConfigFileName;
            // Always rewrites FileName into the app folder before writing.
            FileName = Constants.APPDIR + "\\" + Constants.AppName + "\\" + Path.GetFileName(fileName);
            return Save(this, FileName);
        }

        /// <summary>
        /// Reads the config, or creates and saves defaults when the file is absent; any failure
        /// returns null. The TheDefender2 folder is never created here.
        /// </summary>
        public static AppConfig Load(string fileName = null)
        {
            try
            {
                AppConfig config = null;
                if (String.IsNullOrEmpty(fileName)) fileName = Constants.DefaultConfigFileName;
                fileName = Constants.APPDIR + "\\" + Constants.AppName + "\\" + Path.GetFileName(fileName);
                if (File.Exists(fileName))
                {
                    string jsonConfig = File.ReadAllText(fileName);
                    config = JsonConvert.DeserializeObject<AppConfig>(jsonConfig);
                    config.CreateInit(fileName);
                    return config;
                }
                config = new AppConfig(fileName);
                // A fresh config is returned only if saving it worked.
                if (config.Save()) return config;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static bool Save(AppConfig config, string filename = null)
        {
            try
            {
                string configStr = JsonConvert.SerializeObject(config);
                File.WriteAllText(filename ?? config.FileName, configStr);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
