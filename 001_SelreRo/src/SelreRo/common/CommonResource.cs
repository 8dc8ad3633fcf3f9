using System;
using System.IO;
using System.Reflection;

namespace SelreRo.common
{
    public static class CommonResource
    {
        /// <summary>
        /// The CAD program that started SelreRo: medit, exocad or shing3d
        /// </summary>
        public static string source = "";

        /// <summary>
        /// PelveDex's argument line for sending the case
        /// </summary>
        public static string parameter = "";

        /// <summary>
        /// PelveDex, beside SelreRo
        /// </summary>
        public static string desktopSDKAPP = "PelveDex.exe";

        private static string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The settings that SelreRo shares with PelveDex
        /// </summary>
        public static string appSetting = Path.Combine(applicationDirectory, "appsettings.json");

        /// <summary>
        /// PelveDex's log folder
        /// </summary>
        public static string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeNo", "PelveDex", "Logs");

        // PelveDex initialize argument lines, one for each source and environment. The credentials are issued by ObmeNo; these are placeholders.
        public const string INITIAL_KEY_PRODUCTION_MEDIT = "initialize -k PRODUCTION_MEDIT_API_KEY -c PRODUCTION_MEDIT_CLIENT_ID -s PRODUCTION_MEDIT_CLIENT_SECRET";
        public const string INITIAL_KEY_PRODUCTION_EXOCAD = "initialize -k PRODUCTION_EXOCAD_API_KEY -c PRODUCTION_EXOCAD_CLIENT_ID -s PRODUCTION_EXOCAD_CLIENT_SECRET";
        public const string INITIAL_KEY_PRODUCTION_SHING3D = "initialize -k PRODUCTION_SHING3D_API_KEY -c PRODUCTION_SHING3D_CLIENT_ID -s PRODUCTION_SHING3D_CLIENT_SECRET";
        public const string INITIAL_KEY_STAGING_MEDIT = "initialize -k STAGING_MEDIT_API_KEY -c STAGING_MEDIT_CLIENT_ID -s STAGING_MEDIT_CLIENT_SECRET";
        public const string INITIAL_KEY_STAGING_EXOCAD = "initialize -k STAGING_EXOCAD_API_KEY -c STAGING_EXOCAD_CLIENT_ID -s STAGING_EXOCAD_CLIENT_SECRET";
        public const string INITIAL_KEY_STAGING_SHING3D = "initialize -k STAGING_SHING3D_API_KEY -c STAGING_SHING3D_CLIENT_ID -s STAGING_SHING3D_CLIENT_SECRET";
        public const string INITIAL_KEY_DEV_MEDIT = "initialize -k DEV_MEDIT_API_KEY -c DEV_MEDIT_CLIENT_ID -s DEV_MEDIT_CLIENT_SECRET";
        public const string INITIAL_KEY_DEV_EXOCAD = "initialize -k DEV_EXOCAD_API_KEY -c DEV_EXOCAD_CLIENT_ID -s DEV_EXOCAD_CLIENT_SECRET";
        public const string INITIAL_KEY_DEV_SHING3D = "initialize -k DEV_SHING3D_API_KEY -c DEV_SHING3D_CLIENT_ID -s DEV_SHING3D_CLIENT_SECRET";
    }
}
