/*
 * Sends installer status and key checks to a SOAP validation service. Each public method builds a
 * new client through GetServiceInstance and encrypts its text argument with ServiceCryptography
 * before the call. ValidateKey also decrypts the reply before reading it. No state is kept between
 * calls; the only fixed data is the constant text that AddInstallStatus sends.
 */
using System;
using HelperLibrary;

namespace Sytaria.EIOBoard.CustomAction
{
    public class ServiceHelper
    {
        const string INSTALLER_USER_INFO_TEXT = "InstallerUserInfo";
        private ValidationService.ValidationServiceSoapClient GetServiceInstance()
        {
            ValidationService.ValidationServiceSoapClient serviceInstance = new ValidationService.ValidationServiceSoapClient();
            // Every public method creates its own client here, with a two-minute limit on sending
            // a request.
            serviceInstance.Endpoint.Binding.SendTimeout = TimeSpan.FromMinutes(2);

            return serviceInstance;
        }
        public long AddInstallStatus()
        {
            ServiceCryptography SC = new ServiceCryptography();
            string encryptedInstallationInfo = SC.Encrypt(INSTALLER_USER_INFO_TEXT);
            return GetServiceInstance().AddInstallStatus(encryptedInstallationInfo);
        }

        public bool ValidateKey(InstallationInfo installationInfo, out string message, out string returnScript)
        {
            ServiceCryptography SC = new ServiceCryptography();
            string SEInfo = installationInfo.ToString();
            string SEInfoEncrypt = SC.Encrypt(SEInfo);
            
            bool result = false;
            message = string.Empty;
            returnScript = string.Empty;
            string validationMessage = GetServiceInstance().ValidateKey(SEInfoEncrypt);
            validationMessage = SC.Decrypt(validationMessage);

            // The decrypted reply is read as fields split on '^'. For example, "1^script" means
            // success with returnScript "script", while "0^text" means failure with message
            // "text".
            string[] temp = validationMessage.Split('^');
            // Any reply beginning with "1" counts as success, even with no second field;
            // returnScript then stays empty.
            if (validationMessage.StartsWith("1"))
            {
                result = true;
                if (temp.Length > 1)
                {
                    returnScript = temp[1];
                }
            }
            else
            {
                result = false;
                if (temp.Length > 1)
                {
                    message = temp[1];
                }
                else
                {
                    // A failing reply with no second field falls back to this fixed text.
                    message = "Your code is not valid, please make sure you have entered the correct code.";
                }
            }
            return result;
        }

        public void UpdateInstallStatus(string installToken, InstallStatus status)
        {
            ServiceCryptography SC = new ServiceCryptography();
            string encryptedInstallToken = SC.Encrypt(installToken);
            // Only the token is encrypted; the status is sent as its integer value in text, so a
            // member with value 3 sends "3".
            string encryptStatus = ((Int32)status).ToString();
            GetServiceInstance().UpdateInstallStatus(encryptedInstallToken, encryptStatus);
        }

        public void UpdateInstallMACStatus(string mac, InstallStatus status)
        {
            ServiceCryptography SC = new ServiceCryptography();
            string encryptedmac = SC.Encrypt(mac);
            string encryptStatus = ((Int32)status).ToString();
            GetServiceInstance().UpdateInstallMACStatus(encryptedmac, encryptStatus);
        }
    }
}
