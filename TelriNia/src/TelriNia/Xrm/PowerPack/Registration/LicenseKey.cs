using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// A licence key as the server sends it: base64 text whose first 8 bytes are the expiration
    /// date in DateTime.ToBinary form (as LicenseInfo.ToByteArray signs it) and whose remaining
    /// bytes are the signature.
    /// </summary>
    public class LicenseKey
    {
        private const int DATE_LENGTH = 8;

        private DateTime _ExpirationDate;
        private byte[] _Signature;

        /// <summary>
        /// Throws when the text is not base64 or holds no signature after the date.
        /// </summary>
        public LicenseKey(string strLicenseKey)
        {
            byte[] abytKey = Convert.FromBase64String(strLicenseKey);
            if (abytKey.Length <= DATE_LENGTH)
            {
                throw new Exception("Invalid license key - the key is too short");
            }
            _ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(abytKey, 0));
            _Signature = new byte[abytKey.Length - DATE_LENGTH];
            Array.Copy(abytKey, DATE_LENGTH, _Signature, 0, _Signature.Length);
        }

        public DateTime ExpirationDate
        {
            get { return _ExpirationDate; }
        }

        public byte[] Signature
        {
            get { return _Signature; }
        }
    }
}
