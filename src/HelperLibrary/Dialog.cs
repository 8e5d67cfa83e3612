/*
 * Names the installer dialog screens as one enum, so code can refer to a screen without using its
 * display text; the members take implicit values in declared order.
 */
using System.Windows.Forms;

namespace HelperLibrary
{
#pragma warning disable
    public enum Dialog
    {
        WelcomeDlg,
        AdvancedOptionsDlg,
        InstallationKeyDlg,
        FolderDlg,
        DBServerInstallDlg,
        DatabaseRestoreDlg,
        SqlConnectionDlg,
        WebSiteLocationDlg,
        VirtualDirectoryDlg,
        VirtualDirectoryWebSiteDlg,
        NewWebSiteDlg,
        ExistingWebSiteDlg,
        NewSqlConnectionDlg,
        VerifyReadyDlg,
        ProgressDlg,
        /// <summary>
        /// As the last member with no explicit number, UnknownDlg takes value 15.
        /// </summary>
        UnknownDlg
    }
#pragma warning restore
}
