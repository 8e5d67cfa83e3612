/*
 * Declares enums for product interfaces, install lifecycle states and activation results, with
 * explicit numbers where members are stored or compared as integers.
 */
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace HelperLibrary
{
#pragma warning disable
    public enum EBInterfaces 
    {
        /// <summary>
        /// Starting at 1 shifts the rest, so OutlookAddin is 2 and MobileOffline is 8.
        /// </summary>
        Default=1,
        OutlookAddin,
        Application,
        Database,
        Punch,
        KioskPC,
        KioskCE,
        MobileOffline
    }

    public enum InstallStatus
    {
        InstallStarted = 0,
        InstalledSuccessfully = 1,
        Uninstalled = 2,
        Repair = 3,
        Upgraded = 4,
        /// <summary>
        /// The jump from 4 to 98 keeps the two failure codes apart from the normal states.
        /// </summary>
        DeniedInstallation = 98,
        FailedInstallation = 99
    }

    public enum SoftwareActivationResult
    {
        ActiveTrial,
        FullRegistered
    }
#pragma warning restore
}
