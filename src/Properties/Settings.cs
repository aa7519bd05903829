using System.Configuration;

namespace QuikLauncher.Properties
{
    /// <summary>
    /// Application settings, read from the appSettings of App.config.
    /// </summary>
    internal sealed class Settings
    {
        private static readonly Settings _default = new Settings();

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The address of the broker's route service.
        /// </summary>
        public string QuikLauncherServiceAddress
        {
            get { return ConfigurationManager.AppSettings["QuikLauncherServiceAddress"] ?? "http://launcher.example:8000/QuikLauncherService/QuikLauncherService.svc"; }
        }
    }
}
