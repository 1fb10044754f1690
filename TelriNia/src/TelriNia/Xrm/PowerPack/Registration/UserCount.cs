/*
 * Builds an encrypted report of the organization's active user count. A colon-separated payload is
 * encoded as UTF-16, RSA-encrypted with PKCS#1 v1.5 padding in chunks under an embedded public
 * key, and returned as Base64. GetCount can be called on its own without touching Key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class UserCount
    {
        #region V2
        /// <summary>
        /// Holds the key apart from UserCount, so it is built when GetEncryptedCount first uses it
        /// and GetCount does not depend on it (Mono runs a class's initializer on its first call).
        /// </summary>
        private static class Key
        {
            /// <summary>
            /// isPrivate is false, so these are public-key parameters: a modulus and an exponent,
            /// each read as an unsigned big-endian number.
            /// </summary>
            internal static readonly RsaKeyParameters privateKey =
                new RsaKeyParameters(
                false,//for public key
                    new BigInteger(1, Convert.FromBase64String("rmlzAERzLYSFS7SVYqXl+xV27YGkB91fTqp/g012Yg1AkJHu7Gp/f+DSNbHhKeZujlL9dVyLU+jVdqchK3BaezgoNh8coSYOagXgTsS0bMj6iuoiETyjhmUGbqxhJN9FmmZC8kI8XBG016wAQ+Ka1DKQGp/5H2lyOPa8Dj/PX+E="))
                , new BigInteger(1, Convert.FromBase64String("<RSA_EXPONENT_BASE64>")));
        }
        #endregion

        public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            // Colons are removed from the unique name so it cannot add extra separators; for
            // example, "a:b" becomes "ab".
            var cleanUniqueOrgName = ofinfo.UniqueOrgName.Replace(":", "");
            // The fields are ticks from ToBinary, feature code, org id, org name and active user
            // count; any exception from GetCount reaches the caller.
            var payload = DateTime.UtcNow.ToBinary().ToString() + ":" + ofinfo.FeatureCode + ":" + ofinfo.OrgId.ToString() + ":" + cleanUniqueOrgName + ":" + GetCount(svcAdmin).ToString();

            System.Text.UnicodeEncoding byteConverter = new System.Text.UnicodeEncoding();
            byte[] dataToEncrypt = byteConverter.GetBytes(payload);
            Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(true, Key.privateKey);

            // For a k-byte modulus, PKCS#1 input blocks hold k-11 bytes and output blocks k bytes.
            // If k were 128, a 300-byte payload would split into 117+117+66 and give 384 encrypted
            // bytes.
            int inputBlockSize = cipher.GetInputBlockSize();
            int outputBlockSize = cipher.GetOutputBlockSize();
            List<byte> encryptedBytes = new List<byte>();


            for (int chunkPosition = 0; chunkPosition < dataToEncrypt.Length; chunkPosition += inputBlockSize)
            {
                int chunkSize = Math.Min(inputBlockSize, dataToEncrypt.Length - chunkPosition);

                byte[] encryptedChunk = cipher.ProcessBlock
                (
                    dataToEncrypt
                  , chunkPosition
                  , chunkSize
                );

                if (encryptedChunk.Length != outputBlockSize)
                {
                    throw new Exception
                    (
                        "Encrypted block size does not match the expected output block size"
                    );
                }

                encryptedBytes.AddRange(encryptedChunk);
            }

            // The blocks are concatenated without separators, so a reader splits them every
            // outputBlockSize bytes.
            return Convert.ToBase64String(encryptedBytes.ToArray());
        }

        public static int GetCount(IOrganizationService svcAdmin)
        {
            RetrieveOrganizationResourcesRequest retOrgResReq = new RetrieveOrganizationResourcesRequest();
            RetrieveOrganizationResourcesResponse retOrgResRes = (RetrieveOrganizationResourcesResponse)svcAdmin.Execute(retOrgResReq);

            return retOrgResRes.OrganizationResources.CurrentNumberOfActiveUsers;
        }
    }
}
