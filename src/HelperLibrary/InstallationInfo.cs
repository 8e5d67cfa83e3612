using System;

namespace HelperLibrary
{
    /// <summary>
    /// What the installer sends to the licensing service to validate an installation key.
    /// </summary>
    public class InstallationInfo
    {
        public string RegistrationCode { get; set; }

        public string OrganizationName { get; set; }

        public int OrganizationSys { get; set; }

        public string ComputerName { get; set; }

        public string DeviceID { get; set; }

        public string WindowsKey { get; set; }

        public string UserName { get; set; }

        public string OSVersion { get; set; }

        public Version EBVersion { get; set; }

        public bool IsUpgrade { get; set; }

        public long InstallationHistorySys { get; set; }

        /// <summary>
        /// The values in declaration order, separated by "|".
        /// </summary>
        public override string ToString()
        {
            return string.Join("|", RegistrationCode, OrganizationName, OrganizationSys, ComputerName, DeviceID, WindowsKey, UserName, OSVersion, EBVersion, IsUpgrade, InstallationHistorySys);
        }
    }
}
