/*
 * Central list of string constants used as localization keys for the calibration part of the app.
 * Each value is a dotted path beginning with "calibration.". Further segments group keys by area,
 * such as settings, adc, report, errorModal or auth. Because these are const fields, each value is
 * copied into the calling code at compile time. Changing a value therefore changes the key that
 * callers pass only after they are rebuilt. Renaming a member changes only the source.
 */
namespace APP.Calibration.Localization
{
    /// <summary>
    /// Holds only constants and has no state, so the order of members has no effect. Keep the
    /// string values distinct, as all the shown ones are, so that no two members resolve to the
    /// same text.
    /// </summary>
    public static class CalibrationLocalizationKeys
    {
        /// <summary>
        /// These keys have no section segment, or one of their own, so the member name prefix does
        /// not always match the path. For example, TabsOptions maps to "calibration.tabs.options",
        /// but ModeOptions maps to "calibration.modeOptions".
        /// </summary>
        public const string ModeOptions = "calibration.modeOptions";
        public const string UserNamePlaceholder = "calibration.userNamePlaceholder";
        public const string TabsOptions = "calibration.tabs.options";
        public const string StatusTestText = "calibration.status.testText";
        /// <summary>
        /// This group sits directly under "calibration." with no section segment, unlike the
        /// Settings and Adc groups. A lookup must use the flat path, such as
        /// "calibration.inclXMin".
        /// </summary>
        public const string InclYMin = "calibration.inclYMin";
        public const string InclYMax = "calibration.inclYMax";
        public const string InclXMin = "calibration.inclXMin";
        public const string InclXMax = "calibration.inclXMax";
        public const string InclXOffset = "calibration.inclXOffset";
        public const string InclXMult = "calibration.inclXMult";
        public const string InclYOffset = "calibration.inclYOffset";
        public const string InclYMult = "calibration.inclYMult";
        public const string InclOffset = "calibration.inclOffset";
        public const string InclXYCorrection = "calibration.inclXYCorrection";
        /// <summary>
        /// Settings keys share the "calibration.settings." prefix. The report-folder settings
        /// further down use the same prefix, even though they are declared apart from this group.
        /// </summary>
        public const string SettingsCurrentEnginePosition = "calibration.settings.currentEnginePosition";
        public const string SettingsZeroRotary = "calibration.settings.zeroRotary";
        public const string SettingsStepRotary = "calibration.settings.stepRotary";
        public const string SettingsResetRotary = "calibration.settings.resetRotary";
        public const string SettingsZeroLinear = "calibration.settings.zeroLinear";
        public const string SettingsLanguage = "calibration.settings.language";
        public const string SettingsLanguageOptions = "calibration.settings.languageOptions";
        /// <summary>
        /// The Adc keys share the "calibration.adc." prefix. The header keys below add a fourth
        /// segment, so AdcAccTime and AdcHeaderAccTime are different keys.
        /// </summary>
        public const string AdcFilterOptions = "calibration.adc.filterOptions";
        public const string AdcAuto = "calibration.adc.auto";
        public const string AdcMax = "calibration.adc.max";
        public const string AdcSet = "calibration.adc.set";
        public const string AdcAccTime = "calibration.adc.accTime";
        public const string AdcGetRawData = "calibration.adc.getRawData";
        public const string AdcMLevelCheck = "calibration.adc.mLevelCheck";
        public const string AdcHeaderScale = "calibration.adc.header.scale";
        public const string AdcHeaderMLevel = "calibration.adc.header.mLevel";
        public const string AdcHeaderAccTime = "calibration.adc.header.accTime";
        public const string AdcHeaderStatus = "calibration.adc.header.status";
        /// <summary>
        /// These three groups each use their own second segment, and two of them end in ".title".
        /// The member name carries the group, so HeadSelectionTitle and SerialPortSelectionTitle
        /// stay distinct.
        /// </summary>
        public const string HeadSelectionTitle = "calibration.headSelection.title";
        public const string CommonConnect = "calibration.common.connect";
        public const string SerialPortSelectionTitle = "calibration.serialPortSelection.title";
        public const string SerialPortSelectionAuto = "calibration.serialPortSelection.auto";
        public const string SerialPortSelectionSkip = "calibration.serialPortSelection.skip";
        public const string UserLogoSelect = "calibration.userLogo.select";
        public const string UserLogoClear = "calibration.userLogo.clear";
        public const string UserLogoDialogTitle = "calibration.userLogo.dialogTitle";
        public const string UserLogoImageFiles = "calibration.userLogo.imageFiles";
        /// <summary>
        /// Report keys share the "calibration.report." prefix. They are separate from the status
        /// keys, so ReportAdcScale and StatusAdcScale point to different paths.
        /// </summary>
        public const string ReportSelectFolder = "calibration.report.selectFolder";
        public const string ReportLang = "calibration.report.lang";
        public const string ReportTitle = "calibration.report.title";
        public const string ReportDeviceId = "calibration.report.deviceId";
        public const string ReportDate = "calibration.report.date";
        public const string ReportPosition = "calibration.report.position";
        public const string ReportDeviation = "calibration.report.deviation";
        public const string ReportDeltaError = "calibration.report.deltaError";
        public const string ReportAdcScale = "calibration.report.adcScale";
        public const string ReportStandardDeviation = "calibration.report.standardDeviation";
        public const string ReportXOffs = "calibration.report.xOffs";
        public const string ReportXMult = "calibration.report.xMult";
        public const string ReportYOffs = "calibration.report.yOffs";
        public const string ReportYMult = "calibration.report.yMult";
        public const string ReportInclineCorrection = "calibration.report.inclineCorrection";
        public const string ReportXyCorrection = "calibration.report.xyCorrection";
        /// <summary>
        /// The conclusion keys differ only by a trailing digit, from 1 to 3. Each one is a separate
        /// key, not an indexed entry.
        /// </summary>
        public const string ReportConclusion1 = "calibration.report.conclusion1";
        public const string ReportConclusion2 = "calibration.report.conclusion2";
        public const string ReportConclusion3 = "calibration.report.conclusion3";
        public const string ReportSignature = "calibration.report.signature";
        public const string ReportSave = "calibration.report.save";
        /// <summary>
        /// The error dialog has separate title keys for errors and warnings, plus a shared confirm
        /// key.
        /// </summary>
        public const string ErrorModalConfirm = "calibration.errorModal.confirm";
        public const string ErrorModalErrorTitle = "calibration.errorModal.errorTitle";
        public const string ErrorModalWarningTitle = "calibration.errorModal.warningTitle";
        /// <summary>
        /// These keys share the "calibration.status." prefix with StatusTestText near the top, even
        /// though they are declared here.
        /// </summary>
        public const string StatusInclinometer = "calibration.status.inclinometer";
        public const string StatusAdcScale = "calibration.status.adcScale";
        public const string StatusAccumulationTime = "calibration.status.accumulationTime";
        public const string StatusSensor = "calibration.status.sensor";
        public const string StatusAngles = "calibration.status.angles";
        public const string SettingsReportFolder = "calibration.settings.reportFolder";
        public const string SettingsReportFolderNotSelected = "calibration.settings.reportFolderNotSelected";
        public const string SettingsReportFolderChange = "calibration.settings.reportFolderChange";
        public const string SettingsReportFolderClear = "calibration.settings.reportFolderClear";
        /// <summary>
        /// Auth keys all begin with "calibration.auth.". The account, role, error, offline and
        /// notification keys add a further segment, giving four-part paths such as
        /// "calibration.auth.account.title".
        /// </summary>
        public const string AuthTitle = "calibration.auth.title";
        public const string AuthDescription = "calibration.auth.description";
        public const string AuthLoginLabel = "calibration.auth.loginLabel";
        public const string AuthLoginPlaceholder = "calibration.auth.loginPlaceholder";
        public const string AuthPasswordLabel = "calibration.auth.passwordLabel";
        public const string AuthPasswordPlaceholder = "calibration.auth.passwordPlaceholder";
        public const string AuthSignIn = "calibration.auth.signIn";
        public const string AuthSigningIn = "calibration.auth.signingIn";
        public const string AuthVerifyingSession = "calibration.auth.verifyingSession";
        public const string AuthSigningOut = "calibration.auth.signingOut";
        public const string AuthAccountTitle = "calibration.auth.account.title";
        public const string AuthAccountLogin = "calibration.auth.account.login";
        public const string AuthAccountRole = "calibration.auth.account.role";
        public const string AuthAccountLogout = "calibration.auth.account.logout";
        public const string AuthAccountLoggingOut = "calibration.auth.account.loggingOut";
        /// <summary>
        /// Role keys are plain strings. Nothing in this class ties them to any role value, so any
        /// mapping from a role to a key is kept outside it.
        /// </summary>
        public const string AuthRoleAdmin = "calibration.auth.role.admin";
        public const string AuthRoleAdminCalibration = "calibration.auth.role.adminCalibration";
        public const string AuthRoleCalibration = "calibration.auth.role.calibration";
        /// <summary>
        /// Auth error keys all live under "calibration.auth.error.". Each error case named here has
        /// its own key, with AuthErrorUnknown as one of them.
        /// </summary>
        public const string AuthErrorInvalidCredentials = "calibration.auth.error.invalidCredentials";
        public const string AuthErrorNoConnection = "calibration.auth.error.noConnection";
        public const string AuthErrorTimeout = "calibration.auth.error.timeout";
        public const string AuthErrorServerUnavailable = "calibration.auth.error.serverUnavailable";
        public const string AuthErrorAccessDenied = "calibration.auth.error.accessDenied";
        public const string AuthErrorSessionExpired = "calibration.auth.error.sessionExpired";
        public const string AuthErrorUnknown = "calibration.auth.error.unknown";
        public const string AuthErrorOfflineExpired = "calibration.auth.error.offlineExpired";
        public const string AuthErrorOnlineValidationRequired = "calibration.auth.error.onlineValidationRequired";
        public const string AuthOfflineWarning = "calibration.auth.offline.warning";
        public const string AuthOfflineRestored = "calibration.auth.offline.restored";
        public const string AuthNotificationLoggedOut = "calibration.auth.notification.loggedOut";
    }
}
