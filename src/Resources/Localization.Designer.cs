namespace QuikLauncher.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Localization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Localization() {
        }

        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, использованного этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuikLauncher.Resources.Localization", typeof(Localization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string _alreadyStarted {
            get {
                return ResourceManager.GetString("_alreadyStarted", resourceCulture);
            }
        }
        
        internal static string _appLangLbl {
            get {
                return ResourceManager.GetString("_appLangLbl", resourceCulture);
            }
        }
        
        internal static string _applyBtn {
            get {
                return ResourceManager.GetString("_applyBtn", resourceCulture);
            }
        }
        
        internal static string _bestRoute {
            get {
                return ResourceManager.GetString("_bestRoute", resourceCulture);
            }
        }
        
        internal static string _cancelBtn {
            get {
                return ResourceManager.GetString("_cancelBtn", resourceCulture);
            }
        }
        
        internal static string _chckConnAvailbl {
            get {
                return ResourceManager.GetString("_chckConnAvailbl", resourceCulture);
            }
        }
        
        internal static string _closeToProceed {
            get {
                return ResourceManager.GetString("_closeToProceed", resourceCulture);
            }
        }
        
        internal static string _connCurLbl {
            get {
                return ResourceManager.GetString("_connCurLbl", resourceCulture);
            }
        }
        
        internal static string _connectionsCheckBtn {
            get {
                return ResourceManager.GetString("_connectionsCheckBtn", resourceCulture);
            }
        }
        
        internal static string _connectionTrouble {
            get {
                return ResourceManager.GetString("_connectionTrouble", resourceCulture);
            }
        }
        
        internal static string _connectionTroubleMsg {
            get {
                return ResourceManager.GetString("_connectionTroubleMsg", resourceCulture);
            }
        }
        
        internal static string _connectQuikbtn {
            get {
                return ResourceManager.GetString("_connectQuikbtn", resourceCulture);
            }
        }
        
        internal static string _connectToBest {
            get {
                return ResourceManager.GetString("_connectToBest", resourceCulture);
            }
        }
        
        internal static string _connectToLbl {
            get {
                return ResourceManager.GetString("_connectToLbl", resourceCulture);
            }
        }
        
        internal static string _connectUsed {
            get {
                return ResourceManager.GetString("_connectUsed", resourceCulture);
            }
        }
        
        internal static string _connNotSuit {
            get {
                return ResourceManager.GetString("_connNotSuit", resourceCulture);
            }
        }
        
        internal static string _connOnCurSrvr {
            get {
                return ResourceManager.GetString("_connOnCurSrvr", resourceCulture);
            }
        }
        
        internal static string _connProblemChck {
            get {
                return ResourceManager.GetString("_connProblemChck", resourceCulture);
            }
        }
        
        internal static string _currServrConn {
            get {
                return ResourceManager.GetString("_currServrConn", resourceCulture);
            }
        }
        
        internal static string _delTmpChck {
            get {
                return ResourceManager.GetString("_delTmpChck", resourceCulture);
            }
        }
        
        internal static string _errNonCritQuik {
            get {
                return ResourceManager.GetString("_errNonCritQuik", resourceCulture);
            }
        }
        
        internal static string _error {
            get {
                return ResourceManager.GetString("_error", resourceCulture);
            }
        }
        
        internal static string _escBtn {
            get {
                return ResourceManager.GetString("_escBtn", resourceCulture);
            }
        }
        
        internal static string _fileAccessFail {
            get {
                return ResourceManager.GetString("_fileAccessFail", resourceCulture);
            }
        }
        
        internal static string _ipcfgChck {
            get {
                return ResourceManager.GetString("_ipcfgChck", resourceCulture);
            }
        }
        
        internal static string _link {
            get {
                return ResourceManager.GetString("_link", resourceCulture);
            }
        }
        
        internal static string _logLbl {
            get {
                return ResourceManager.GetString("_logLbl", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap _logoMain {
            get {
                object obj = ResourceManager.GetObject("_logoMain", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string _minToTrayChck {
            get {
                return ResourceManager.GetString("_minToTrayChck", resourceCulture);
            }
        }
        
        internal static string _noAddressReply {
            get {
                return ResourceManager.GetString("_noAddressReply", resourceCulture);
            }
        }
        
        internal static string _noBetterConn {
            get {
                return ResourceManager.GetString("_noBetterConn", resourceCulture);
            }
        }
        
        internal static string _noConnectionToServr {
            get {
                return ResourceManager.GetString("_noConnectionToServr", resourceCulture);
            }
        }
        
        internal static string _noRoutSelectedInConfig {
            get {
                return ResourceManager.GetString("_noRoutSelectedInConfig", resourceCulture);
            }
        }
        
        internal static string _noSrvrSelect {
            get {
                return ResourceManager.GetString("_noSrvrSelect", resourceCulture);
            }
        }
        
        internal static string _notResponding {
            get {
                return ResourceManager.GetString("_notResponding", resourceCulture);
            }
        }
        
        internal static string _oneSrvrAvailbl {
            get {
                return ResourceManager.GetString("_oneSrvrAvailbl", resourceCulture);
            }
        }
        
        internal static string _optimalConnOnServr {
            get {
                return ResourceManager.GetString("_optimalConnOnServr", resourceCulture);
            }
        }
        
        internal static string _pingError {
            get {
                return ResourceManager.GetString("_pingError", resourceCulture);
            }
        }
        
        internal static string _pleaseFixError {
            get {
                return ResourceManager.GetString("_pleaseFixError", resourceCulture);
            }
        }
        
        internal static string _qlExitError {
            get {
                return ResourceManager.GetString("_qlExitError", resourceCulture);
            }
        }
        
        internal static string _qlStartSuccess {
            get {
                return ResourceManager.GetString("_qlStartSuccess", resourceCulture);
            }
        }
        
        internal static string _qlWrongDir {
            get {
                return ResourceManager.GetString("_qlWrongDir", resourceCulture);
            }
        }
        
        internal static string _questions {
            get {
                return ResourceManager.GetString("_questions", resourceCulture);
            }
        }
        
        internal static string _quikStarted {
            get {
                return ResourceManager.GetString("_quikStarted", resourceCulture);
            }
        }
        
        internal static string _routeSelect {
            get {
                return ResourceManager.GetString("_routeSelect", resourceCulture);
            }
        }
        
        internal static string _routIsNotAvailable {
            get {
                return ResourceManager.GetString("_routIsNotAvailable", resourceCulture);
            }
        }
        
        internal static string _routIsNotAvailableServ {
            get {
                return ResourceManager.GetString("_routIsNotAvailableServ", resourceCulture);
            }
        }
        
        internal static string _routIsUnstable {
            get {
                return ResourceManager.GetString("_routIsUnstable", resourceCulture);
            }
        }
        
        internal static string _routIsUnstableServ {
            get {
                return ResourceManager.GetString("_routIsUnstableServ", resourceCulture);
            }
        }
        
        internal static string _routUpdFail {
            get {
                return ResourceManager.GetString("_routUpdFail", resourceCulture);
            }
        }
        
        internal static string _saveToFileBtn {
            get {
                return ResourceManager.GetString("_saveToFileBtn", resourceCulture);
            }
        }
        
        internal static string _secondsShrt {
            get {
                return ResourceManager.GetString("_secondsShrt", resourceCulture);
            }
        }
        
        internal static string _selectSrvr {
            get {
                return ResourceManager.GetString("_selectSrvr", resourceCulture);
            }
        }
        
        internal static string _server {
            get {
                return ResourceManager.GetString("_server", resourceCulture);
            }
        }
        
        internal static string _settings {
            get {
                return ResourceManager.GetString("_settings", resourceCulture);
            }
        }
        
        internal static string _settingsToDefCorrupt {
            get {
                return ResourceManager.GetString("_settingsToDefCorrupt", resourceCulture);
            }
        }
        
        internal static string _settingsToDefNotFound {
            get {
                return ResourceManager.GetString("_settingsToDefNotFound", resourceCulture);
            }
        }
        
        internal static string _supportInfoCommLbl {
            get {
                return ResourceManager.GetString("_supportInfoCommLbl", resourceCulture);
            }
        }
        
        internal static string _supportInfoEmailLbl {
            get {
                return ResourceManager.GetString("_supportInfoEmailLbl", resourceCulture);
            }
        }
        
        internal static string _supportInfoNumLbl {
            get {
                return ResourceManager.GetString("_supportInfoNumLbl", resourceCulture);
            }
        }
        
        internal static string _traceComplete {
            get {
                return ResourceManager.GetString("_traceComplete", resourceCulture);
            }
        }
        
        internal static string _traceInfo {
            get {
                return ResourceManager.GetString("_traceInfo", resourceCulture);
            }
        }
        
        internal static string _traceLog {
            get {
                return ResourceManager.GetString("_traceLog", resourceCulture);
            }
        }
        
        internal static string _traceLogPattern {
            get {
                return ResourceManager.GetString("_traceLogPattern", resourceCulture);
            }
        }
        
        internal static string _tracing {
            get {
                return ResourceManager.GetString("_tracing", resourceCulture);
            }
        }
        
        internal static string _unableToSendReport {
            get {
                return ResourceManager.GetString("_unableToSendReport", resourceCulture);
            }
        }
        
        internal static string _unableToStartQuik {
            get {
                return ResourceManager.GetString("_unableToStartQuik", resourceCulture);
            }
        }
        
        internal static string _unableToStartQuikPath {
            get {
                return ResourceManager.GetString("_unableToStartQuikPath", resourceCulture);
            }
        }
        
        internal static string _unhandledErrMsg {
            get {
                return ResourceManager.GetString("_unhandledErrMsg", resourceCulture);
            }
        }
        
        internal static string _wrongAppPath {
            get {
                return ResourceManager.GetString("_wrongAppPath", resourceCulture);
            }
        }
    }
}
