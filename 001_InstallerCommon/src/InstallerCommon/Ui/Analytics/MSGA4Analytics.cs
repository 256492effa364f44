/*
 * Sends analytics events through the GA4Analytics library, adding a fixed set of user properties
 * and event parameters that Init collects once. Events tracked before Init are queued under a
 * lock. When Init runs, it flushes them, sending each on a thread-pool task. After Init,
 * TrackEvent sends events at once. All state is static and shared by every caller, so Init fills
 * the device, culture and configuration fields that every later request reads.
 */
using InstallerCommon.Ui.Utils;
using Quarefen.GA4Analytics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Xeam.VisualInstaller.Utilities;

namespace InstallerCommon.Ui.Analytics
{
    public static class MSGA4Analytics
    {
        public const string CATEGORY_APP_INSTALLER = "AppInstaller";
        public const string CATEGORY_PDF_INSTALLER = "PdfInstaller";
        public const string CATEGORY_INSTALLER = "Installer";
        public const string CATEGORY_32_BIT_OPERATING_SYSTEM = "32bit Operating System";
        public const string CATEGORY_64_BIT_OPERATING_SYSTEM = "64bit Operating System";
        public const string CATEGORY_APP_INSTALL = "app.install";
        public const string CATEGORY_APP_UNINSTALL = "app.uninstall";
        public const string CATEGORY_TIME_MEASUREMENT = "Installer Time Measurement";

        public const string ACTION_CLICK_ON_SETTINGS_ICON = "ClickOnSettings";
        public const string ACTION_MODULE_STARTED_FROM_SHORTCUT = "ModuleStartedFromShortcut";
        public const string ACTION_CHANGE_LANGUAGE = "ChangeLanguage";
        public const string ACTION_CLICK_ON_MODULE_ICONS = "ClickOnModuleIcons";

        public const string ACTION_INSTALLATION_FINISHED = "InstallationFinishedSuccessfully";
        public const string ACTION_INSTALLATION_START = "StartInstallation";
        public const string ACTION_INSTALLATION_CANCEL = "InstallationCanceled";
        public const string ACTION_INSTALLATION_FAILED = "InstallationFailed";
        public const string ACTION_INSTALL_PROGRESS_CANCELLED = "InstallProgressCanceled";
        public const string ACTION_UPDATE_PROGRESS_CANCELLED = "UpdateProgressCanceled";
        public const string ACTION_DESKTOP_SHORTCUTS_UNCHECKED = "CreateDesktopShortcutsUnchecked ";
        public const string ACTION_REPAIR_FINISHED = "RepairFinished";
        public const string ACTION_UNINSTALL_FINISHED = "UninstallFinished";
        public const string ACTION_UNINSTALL_CANCELED = "UninstallCanceled";
        public const string ACTION_REPAIR_CANCELED = "RepairCanceled";
        public const string ACTION_DOWNLOAD_BUTTON_CLICKED = "DownloadButtonClicked";
        public const string ACTION_OFFICESUITE_INSTALL_32_BIT = "Install 32bit OfficeSuite";
        public const string ACTION_OFFICESUITE_INSTALL_64_BIT = "Install 64bit OfficeSuite";

        public const string ACTION_START = "start";
        public const string ACTION_CANCELED = "canceled";
        public const string ACTION_SUCCESSFUL = "successful";
        public const string ACTION_UNINSTALL = "uninstall";
        public const string ACTION_REPAIR = "repair";
        public const string ACTION_UPDATE = "update";
        public const string ACTION_LAUNCH_PDF_EXTRA = "launch pdf extra";

        public const string ACTION_LAUNCH = "launch";

        public const string ACTION_PERMILE_RECEIVED = "PermileReceivedFromWeb";
        public const string ACTION_PERMILE_GENERATED = "PermileGenerated";

        public const string ACTION_INSTALL_MD_OVER_OLD_OS = "InstallMDOverOldOfficeSuite";
        public const string ACTION_CONFIRM_UNINSTALL_VIEW = "ConfirmUninstall.View";
        public const string ACTION_CONFIRM_UNINSTALL_LINK = "ConfirmUninstall.Link";

        // Measure performance
        public const string ACTION_MSI_DOWNLOADED = "MSI Downloaded";
        public const string ACTION_MSI_CACHED = "MSI Cached";
        public const string ACTION_MSI_EXECUTED_ON_INSTALL = "MSI Executed (Install)";
        public const string ACTION_INSTALL_PACKAGES_COMPLETED_ON_INSTALL = "Install Packages Completed (Install)";
        public const string ACTION_MSI_EXECUTED_ON_UPDATE = "MSI Executed (Update)";
        public const string ACTION_INSTALL_PACKAGES_COMPLETED_ON_UPDATE = "Install Packages Completed (Update)";

        public const string LABEL_LAUNCH = "launch";
        public const string LABEL_CANCELLED = "cancelled";
        public const string LABEL_PRIVACY_POLICY = "privacy policy";
        public const string LABEL_TERMS_OF_USE = "terms of use";
        public const string LABEL_SUCCESS = "success";
        public const string LABEL_SETTING = "setting";
        public const string LABEL_NO_SHORTCUT = "no-shortcut";
        public const string LABEL_LANGUAGE_CHANGE = "language-change.{0}.{1}";
        public const string LABEL_FAILED_WITH_CODE = "failed with code";
        public const string LABEL_CHANGE_INSTALL_FOLDER = "change-installation-folder";

        public const string LABEL_INSTALL_MD_OVER_OLD_OS_VIEW = "InstallMDOverOldOfficeSuite.view";
        public const string LABEL_INSTALL_MD_OVER_OLD_OS_UPDATE_CLICKED = "InstallMDOverOldOfficeSuite.UpdateOSButtonClicked";
        public const string LABEL_INSTALL_MD_OVER_OLD_OS_CLOSE_CLICKED = "InstallMDOverOldOfficeSuite.CloseButtonClicked";

        public const string LABEL_INSTALL_SUCCESS = "Successful.Fresh.Installation";
        public const string LABEL_UPDATE_SUCCESS = "Successful.Update";
        public const string LABEL_INSTALL_START = "Start.Fresh.Installation";
        public const string LABEL_UPDATE_START = "Start.Update";
        public const string LABEL_INSTALL_CANCELLED = "Canceled.Fresh.Installation";
        public const string LABEL_UPDATE_CANCELLED = "Canceled.Update";
        public const string LABEL_INSTALL_FAILED = "Failed.Fresh.Installation";
        public const string LABEL_UPDATE_FAILED = "Failed.Update";
        public const string LABEL_INSTALL_CANCELLED_NO = "Canceled-No.Fresh.Installation";
        public const string LABEL_UPDATE_CANCELLED_NO = "Canceled-No.Update";

        /// <summary>
        /// MODULE_NAME and DEPLOYMENT_TYPE go into every event as parameters, while device_form and
        /// os go into every request as user properties.
        /// </summary>
        private const string MODULE_NAME = "Installer";
        private const string DEPLOYMENT_TYPE = "Desktop";
        private const string device_form = "pc";
        private const string os = "Windows";

        /// <summary>
        /// Guards pendingEvents and the switch of isInitialized inside Init, so no event can be
        /// enqueued after Init has drained the queue.
        /// </summary>
        private static object pendingEventsLock = new object();

        /// <summary>
        /// Holds events tracked before Init, dequeued in arrival order; since each is then sent on
        /// its own task, the order in which they reach the service is not fixed.
        /// </summary>
        private static Queue<PendingEvent> pendingEvents = new Queue<PendingEvent>();

        /// <summary>
        /// These values are copied from GA4Params and the environment in Init, and read by
        /// CreateRequest and CreateEvent on thread-pool threads; they stay null until Init has run.
        /// </summary>
        private static string clientId;
        private static string referrer;
        private static string abTestGroup;
        private static string measurementId;
        private static string apiSecret;
        private static string appVersion;
        private static string screenResolution;
        private static string osSystemType;
        private static string osVersion;
        private static string language;
        private static string manufacturer;
        private static string model;
        private static string applicationId;
        /// <summary>
        /// Read without the lock on the fast path in TrackEvent. It is only ever set to true, so a
        /// stale false only costs a trip through the lock.
        /// </summary>
        private static bool isInitialized;
        private static Logger logger;

        /// <summary>
        /// Fills every static field first, then initializes GA4Analytics, and only then sets
        /// isInitialized under the lock. As a result, any request built after the flag is seen
        /// reads complete data. Calling Init again overwrites the fields and re-initializes the
        /// library; by then the queue is already empty.
        /// </summary>
        public static void Init(GA4Params ga4Params, string applicationIdValue, Logger logger, string appVersion)
        {
            referrer = ga4Params.Referrer;
            clientId = ga4Params.ClientId;
            abTestGroup = ga4Params.AbTestGroup;
            measurementId = ga4Params.GA4Config.MeasurementID;
            apiSecret = ga4Params.GA4Config.ApiSecret;
            // Qualified with the class name because the parameter of the same name hides the
            // static field; the same holds for logger below.
            MSGA4Analytics.appVersion = appVersion;
            screenResolution = GetScreenResolution();
            osSystemType = GetOSSystemType();
            osVersion = GetOsVersion();
            MSGA4Analytics.logger = logger;
            language = GetLanguage(logger);
            manufacturer = DeviceInfo.GetManufacturer(logger);
            model = DeviceInfo.GetModel(logger);
            applicationId = applicationIdValue;

            // Routes the library's normal and error messages to the logger, dropping the tag
            // argument.
            GA4Analytics.Init(
                (tag, text) => logger.Log(text),
                (tag, text) => logger.Log(text, LogType.Error),
                null);

            // Setting the flag before draining means that a TrackEvent racing with Init either
            // enqueued its event before this lock (so it is drained here) or sees true afterwards
            // and sends directly.
            lock (pendingEventsLock)
            {
                isInitialized = true;

                while (pendingEvents.Count > 0)
                {
                    var pendingEvent = pendingEvents.Dequeue();
                    // pendingEvent is a new local in each iteration, so each lambda captures its
                    // own event; the task is not awaited, so a failure inside it is not seen here.
                    Task.Run(() => GA4Analytics.TrackRequest(CreateRequest(pendingEvent.Name, pendingEvent.Parameters)));
                }
            }
        }

        private static string GetScreenResolution()
        {
            // The WPF primary screen size is a double in device-independent units and the cast
            // truncates, so a width of 1536.0 and height 864.0 gives "1536x864".
            return $"{(int)SystemParameters.PrimaryScreenWidth}x{(int)SystemParameters.PrimaryScreenHeight}";
        }

        private static string GetOSSystemType()
        {
            // Maps Environment.Is64BitOperatingSystem to a platform name and then to the "64-bit"
            // or "32-bit" text sent as a user property.
            var platformArch = Environment.Is64BitOperatingSystem ? CommonConstants.X64Platform : CommonConstants.X86Platform;
            return platformArch == CommonConstants.X64Platform ? "64-bit" : "32-bit";
        }

        /// <summary>
        /// Returns an empty string instead of throwing, so Init cannot fail on this value.
        /// </summary>
        private static string GetOsVersion()
        {
            try
            {
                return Environment.OSVersion.Version.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetLanguage(Logger logger)
        {
            try
            {
                // Lower-cases the UI culture name, so "en-US" becomes "en-us"; the invariant
                // culture gives an empty name. On failure the error is logged and an empty string
                // is returned.
                return CultureInfo.CurrentUICulture.Name.ToLower();
            }
            catch (Exception e)
            {
                logger.Log("Could not read current language: " + e.Message, LogType.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Declared async void but contains no await, so it runs synchronously and returns before
        /// anything is sent. The lock-free check handles the common case once Init is done. The
        /// recheck under the lock is needed because Init may set the flag and drain the queue in
        /// between; enqueuing at that point would strand the event. The parameters dictionary is
        /// stored by reference, not copied.
        /// </summary>
        public static async void TrackEvent(Enum name, Dictionary<Enum, object> parameters = null)
        {
            var trackImmediately = false;

            if (isInitialized)
            {
                trackImmediately = true;
            }
            else
            {
                lock (pendingEventsLock)
                {
                    if (isInitialized)
                    {
                        trackImmediately = true;
                    }
                    else
                    {
                        pendingEvents.Enqueue(new PendingEvent(name, parameters));
                    }
                }
            }

            if (trackImmediately)
            {
                // The request is built inside the task, so the static fields are read on the pool
                // thread at send time.
                Task.Run(() => GA4Analytics.TrackRequest(CreateRequest(name, parameters)));
            }
        }

        private static EventRequest CreateRequest(
            Enum name,
            Dictionary<Enum, object> parameters = null)
        {
            // Wraps the event with the measurement ID, API secret and client ID from Init, then
            // attaches nine user properties describing the device, OS, language and A/B group.
            return new EventRequest(measurementId, apiSecret, null, clientId, CreateEvent(name, parameters))
                .AddProperty(Constants.UserProp.AbGroup, abTestGroup)
                .AddProperty(Constants.UserProp.ScreenResolution, screenResolution)
                .AddProperty(Constants.UserProp.OperatingSystem, os)
                .AddProperty(Constants.UserProp.OsVersion, osVersion)
                .AddProperty(Constants.UserProp.OsSystemType, osSystemType)
                .AddProperty(Constants.UserProp.Language, language)
                .AddProperty(Constants.UserProp.DeviceBrand, manufacturer)
                .AddProperty(Constants.UserProp.DeviceModel, model)
                .AddProperty(Constants.UserProp.DeviceCategory, device_form);
        }

        private static Event CreateEvent(
            Enum name,
            Dictionary<Enum, object> parameters = null)
        {
            // Starts from the library event built from the caller's name and parameters, then
            // appends five fixed parameters: module name, A/B group, app version, application ID
            // and deployment type.
            return GA4Analytics.CreateEvent(name, parameters)
                .AddParameter(Constants.EventParameter.ModuleName, MODULE_NAME)
                .AddParameter(Constants.EventParameter.ABTestGroup, abTestGroup)
                .AddParameter(Constants.EventParameter.AppVersion, appVersion)
                .AddParameter(Constants.EventParameter.ApplicationId, applicationId)
                .AddParameter(Constants.EventParameter.DeploymentType, DEPLOYMENT_TYPE);
        }
    }
}
