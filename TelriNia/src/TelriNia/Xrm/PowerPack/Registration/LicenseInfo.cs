/*
 * Holds the organization, feature and expiration date a license covers, and flattens them into one
 * byte array for hashing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class LicenseInfo
    {
        private Guid _OrgId;

        public Guid OrgId
        {
            get { return _OrgId; }
            set { _OrgId = value; }
        }

        private string _OrgUniqueName;

        public string OrgUniqueName
        {
            get { return _OrgUniqueName; }
            set { _OrgUniqueName = value; }
        }

        private string _FeatureCode;

        public string FeatureCode
        {
            get { return _FeatureCode; }
            set { _FeatureCode = value; }
        }

        private DateTime _ExpirationDate;

        public DateTime ExpirationDate
        {
            get { return _ExpirationDate; }
            set { _ExpirationDate = value; }
        }

        /// <summary>
        /// ValidateKeyGetExpirationDateBouncyCastle hashes this output with SHA-512 and compares it
        /// with the decrypted signature, so changing any byte or the field order makes existing
        /// keys fail.
        /// </summary>
        public byte[] ToByteArray()
        {
            var l = new List<byte>();
            l.AddRange(OrgId.ToByteArray());
            l.AddRange(BitConverter.GetBytes(ExpirationDate.ToBinary()));
            var u = new System.Text.UnicodeEncoding();
            // UnicodeEncoding writes UTF-16 with no byte order mark, and a null FeatureCode or
            // OrgUniqueName concatenates as an empty string.
            l.AddRange(u.GetBytes(FeatureCode + "<separator>" + OrgUniqueName));

            return l.ToArray();

        }
    }
}
