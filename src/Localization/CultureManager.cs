using System.Globalization;

namespace QuikLauncher.Localization
{
    /// <summary>
    /// The interface language. Setting it also sets the resource class's culture, so later lookups
    /// and windows use it.
    /// </summary>
    public static class CultureManager
    {
        private static CultureInfo _uiCulture;

        public static CultureInfo UICulture
        {
            get { return _uiCulture; }
            set
            {
                _uiCulture = value;
                global::QuikLauncher.Resources.Localization.Culture = value;
            }
        }
    }
}
