/*
 * Declares enums for custom-action message kinds, SQL uninstall error causes and site access
 * rights.
 */
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;

namespace HelperLibrary
{
#pragma warning disable
    public enum MessageType 
    {
        CustomActionStart,
        CustomActionEnd,
        ErrorMsg,
        ErrorMsgWithNoAction,
        ErrorMsgWithIgnore,
        SuppressErrorMsg,
        SkipErrorMsg,
        OSInfo,
        LogInfo
    }

    public enum UnInstallSQLError
    {
        PACKAGE_NOT_FOUND,
        PENDING_REBOOT,
        ARCHIVE_ATTRIBUTE_ON
    }

    /// <summary>
    /// Members are distinct powers of two, so OR-ing them stays unambiguous: Read plus Script gives
    /// 0x201, that is 513.
    /// </summary>
    public enum SiteAccessPolicy
    {
        None = 0,
        Read = 1,
        Execute = 4,
        Script = 0x200
    }
#pragma warning restore
}
