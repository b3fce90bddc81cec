/*
 * Shared string constants: window titles, emulator and folder names, the expected HAXM version,
 * and the downloader's file name and relative path.
 */
namespace Utilities
{
    class Constants
    {
        public const string REMIX_OS_PLAYER_WINDOW_TITLE = "Remix OS Player";
        public const string LOADING_REMIX_OS_PLAYER_WINDOW_TITLE = "Loading Remix OS Player ...";
        public const string AVD_NAME = "Remix_OS";
        /// <summary>
        /// Downloader compares the install folder's name with this value to decide where to
        /// extract.
        /// </summary>
        public const string APPLICATION_NAME = "RemixOSPlayer";
        public const string COMPANY_NAME = "Mellaro";
        public const string INTEL_HAXM_FOLDER_NAME = "haxm-windows";
        public const string EXPECTED_INTEL_HAXM_VERSION = "6.0.4";
        public const string DOWNLOADER_EXECUTABLE_FILE_NAME = "RemixOSPlayerDownloader.exe";
        public const string DOWNLOADER_EXECUTABLE_FILE_PATH = @"remixemu\downloader\RemixOSPlayerDownloader.exe";
    }
}
