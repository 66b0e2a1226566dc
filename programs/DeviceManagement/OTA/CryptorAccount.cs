using System;
using System.Text;

namespace OTA
{
    /// <summary>
    /// Account string exchanged with the OTA service: "deviceID;user;password" in Base64.
    /// </summary>
    public class CryptorAccount
    {
        private string _deviceID = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;

        public CryptorAccount(string deviceID, string username, string password)
        {
            _deviceID = deviceID ?? string.Empty;
            _username = username ?? string.Empty;
            _password = password ?? string.Empty;
        }

        public CryptorAccount(string encryptedAccount)
        {
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(encryptedAccount)).Split(new char[] { ';' }, 3);
            _deviceID = parts[0];
            _username = parts[1];
            _password = parts[2];
        }

        public string EncryptedAccount
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(_deviceID + ";" + _username + ";" + _password)); }
        }

        public string DeviceID
        {
            get { return _deviceID; }
        }

        public string Username
        {
            get { return _username; }
        }

        public string Password
        {
            get { return _password; }
        }
    }
}
