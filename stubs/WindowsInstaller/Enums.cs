// Stand-in for Windows Installer's enums and the CustomAction attribute (WiX DTF, Microsoft.Deployment.WindowsInstaller).
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// What a custom action tells the installer.
    /// </summary>
    public enum ActionResult
    {
        Success = 0,
        NotExecuted = 1,
        Failure = 3
    }

    /// <summary>
    /// Kinds of message sent to the installer.
    /// </summary>
    public enum InstallMessage
    {
        ActionData = 0x09000000,
        Progress = 0x0A000000
    }

    /// <summary>
    /// The installer's answer to a message.
    /// </summary>
    public enum MessageResult
    {
        OK = 1
    }

    /// <summary>
    /// Install state of a feature.
    /// </summary>
    public enum InstallState
    {
        Unknown = -1,
        Advertised = 1
    }

    /// <summary>
    /// Marks a method the installer may call as a custom action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
