using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class LicenseKeyStatus
    {
        protected bool m_bSuccess;
        protected string m_strStatus;
        protected string m_strErrorMessage;
        protected string m_strLicenseKey;
        protected ConfigEntityInfo m_ceinfoLicenseKey;
        protected string m_strFeatureCode;
        protected IPluginExecutionContext zm_ctxt;
        protected string m_strUniqueOrgName;
        protected IOrganizationService m_svc;

        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, null);
            GetStatus();
        }

        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            GetStatus();
        }

        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, caller);
            GetStatus();
        }
        public static readonly string REGISTERED = "Registered";
        public static readonly string NOTREGISTERED = "NotRegistered";
        public static readonly string EXPIRED = "Expired";

        protected static object s_objDetermineStatusLock = new object();
        /// <summary>
        /// Shared by every instance in the process. Threads that waited on the lock copy their
        /// outcome from it.
        /// </summary>
        protected static LicenseKeyStatus s_lksLastResult = null;

        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);
            if (!lks.CurrentRegistrationConfirmed)
            {
                throw new NoCurrentRegistrationException(lks.StatusMessage);
            }
        }

        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            if (!lks.CurrentRegistrationConfirmed)
            {
                throw new NoCurrentRegistrationException(lks.StatusMessage);
            }
        }

        public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            return ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode);
        }

        private static readonly RsaKeyParameters s_rkpPub = new RsaKeyParameters(false,
                new BigInteger(1, Convert.FromBase64String("00BD8ADEDF8350BD6A14A19D0CD35143424E4C6175DF25DB76B82245E6082433D37121422856040210DF6D57D9BD5A0202965C103D07A8A3ABFAF457EC45167FAD1")),
                new BigInteger(1, Convert.FromBase64String("AQAB")));
        /// <summary>
        /// Length of time a "Registered" result is reused without reading or checking the key
        /// again.
        /// </summary>
        protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 0);
        /// <summary>
        /// MinValue means no positive result yet, so the first check always finds the gap far over
        /// ten minutes.
        /// </summary>
        protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;
        protected static object s_objLockLastPosResult = new object();
        protected Guid m_idOrg = Guid.Empty;

        // public properties - all of which will be serialized as JSON data - with no
        // set, since setting will have no meaning
        [DataMember]
        public bool Success
        {
            get
            {
                return m_bSuccess;
            }
            set
            {
            }
        }

        [DataMember]
        public string Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
            }
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return m_strErrorMessage;
            }
            set
            {
            }
        }

        public bool CurrentRegistrationConfirmed
        {
            get
            {
                // Success only says the check itself ran. A key that was found and checked but has
                // expired still has Success true and counts as unconfirmed.
                return m_bSuccess && m_strStatus == REGISTERED;
            }
        }

        public string StatusMessage
        {
            get
            {
                if (!Success)
                {
                    return ErrorMessage;
                }

                if (Status == NOTREGISTERED)
                {
                    return "License Key not found";
                }
                if (Status == EXPIRED)
                {
                    return "License Key has expired";
                }
                // Null means registered. Callers only read it when CurrentRegistrationConfirmed is
                // false.
                return null;
            }
        }

        /// <summary>
        /// Returns a JSON representation of the object
        /// </summary>
        /// <returns>the JSON representation of the object</returns>
        public string ToJSONString()
        {
            using (MemoryStream msStream = new MemoryStream())
            {
                DataContractJsonSerializer dcjs = new DataContractJsonSerializer(this.GetType());
                dcjs.WriteObject(msStream, this);
                // The stream has to be rewound after writing, or the reader starts at the end and
                // returns an empty string.
                msStream.Position = 0;

                using (StreamReader sr = new StreamReader(msStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        #region Protected Methods

        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
        {
            m_ceinfoLicenseKey = ceinfoLicenseKey;

            // if the caller has passed a NULL name field value, then assume 
            // they are intending to have us use the default license key name
            if (m_ceinfoLicenseKey.NameFieldValue == null)
            {
                // This writes into the caller's ConfigEntityInfo object, so the default name stays
                // set on it after this call.
                m_ceinfoLicenseKey.NameFieldValue = "LicenseKey";
            }
            m_strFeatureCode = strFeatureCode;

            // we are being called by the server to get the status.
            // get all the info we need from the context
            IOrganizationServiceFactory orgFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            m_idOrg = ctxt.OrganizationId;
            m_strUniqueOrgName = ctxt.OrganizationName;
            // A null user id gives a service that runs as the system user, so the key lookup and
            // the deletes do not depend on the caller's rights.
            m_svc = orgFactory.CreateOrganizationService(null);
            LicenseKeyCaller = caller;
        }

        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            m_ceinfoLicenseKey = ceinfoLicenseKey;
            m_strFeatureCode = strFeatureCode;
            m_idOrg = idOrg;
            m_strUniqueOrgName = strUniqueOrgName;
            m_svc = svc;
            LicenseKeyCaller = null;
        }

        /// <summary>
        /// Performs the work of determining the status of current license key
        /// </summary>
        protected void GetStatus()
        {
            // if something else is already in here, assume the work is being done and wait
            // for it to complete so there's no duplication of work
            bool bDidEnter = false;
            try
            {
                // TryEnter without a timeout returns at once. bDidEnter tells whether this thread
                // now holds the lock.
                System.Threading.Monitor.TryEnter(s_objDetermineStatusLock, ref bDidEnter);
                if (bDidEnter)
                {
                    DetermineStatus();
                    // unnecessary, since we waited on the same lock that it is being added in, but let's be futureproof
                    lock (s_objDetermineStatusLock)
                    {
                        s_lksLastResult = this;
                    }
                    return;
                }
                // if here, somebody else is doing the work, so wait for it and when done, copy their results
                System.Threading.Monitor.Enter(s_objDetermineStatusLock, ref bDidEnter);
                if (bDidEnter)
                {
                    if (s_lksLastResult != null)
                    {
                        m_bSuccess = s_lksLastResult.Success;
                        m_strStatus = s_lksLastResult.Status;
                        m_strErrorMessage = s_lksLastResult.ErrorMessage;
                    }
                    else
                    {
                        // in this weird condition, somebody else got the lock, but then everything blew up before any 
                        // result could be stored, so we are stuck going out and doing it ourselves
                        DetermineStatus();
                        // unnecessary, since we waited on the same lock that it is being added in, but let's be futureproof
                        lock (s_objDetermineStatusLock)
                        {
                            s_lksLastResult = this;
                        }
                    }
                    return;
                }
                // OK, we couldn't get the lock, not after two tries, so we just need to give up
                m_bSuccess = false;
                m_strErrorMessage = "Could not obtain or wait for lock to access license key stuff";
            }
            finally
            {
                // The lock is released only if this thread took it. Monitor.Exit on a lock that is
                // not held throws.
                if (bDidEnter)
                {
                    Monitor.Exit(s_objDetermineStatusLock);
                }
            }
        }

        /// <summary>
        /// step 1: see if we had a recent positive result (i.e. "Registered" with it being less than 10 minutes old)
        ///         if so, set REGISTERED and we're done
        /// 
        /// step 2: check the license key
        ///         (a) if there's no key, set NOTREGISTERED and do not update TimeOfLastPositiveResult
        ///         (b) if there's a key and it is valid, check expiration date
        ///                (i)  if expired, set to EXPIRED and do not update TimeOfLastPositiveResult
        ///                (ii) if not expired, set to REGISTERED and update TimeOfLastPositiveResult
        /// 
        /// step 3: only if we've failed to determine that the license key is good (i.e. we are in
        ///         the NOT REGISTERED and EXPIRED cases), get the updated key
        ///         and determine its status again
        ///         (a) get new key and if no update is necessary, go to 3(b)
        ///         (b) if there is a different key, check it again as in 2(b)
        ///         (c) otherwise keep the result we had before
        /// </summary>
        protected void DetermineStatus()
        {
            // step 1: see if we already know good because we had a recent successful status online 
            if (HadRecentPositiveResult())
            {
                m_bSuccess = true;
                m_strStatus = REGISTERED;
                return;
            }
            // step 2: check the license key
            CheckLicenseKey(null);    // if this is "Registered" then it was good and still valid
            if (Status == REGISTERED)
            {
                SetLastPositiveResult();
                return;
            }
            // If we get here then Status was either NOTREGISTERED or EXPIRED
            // step 3:  get the latest license key (if any) from out cloud licensing solution and RE-do check
            string strNewLicenseKeyFromCloud = UpdateLicenseKeyFromCloud();
            // if it returns NULL, it means no update was good/necessary
            if (strNewLicenseKeyFromCloud != null)
            {
                // if they gave us the same back, that means we already know it didn't work.
                // otherwise, it's something new to check
                if (strNewLicenseKeyFromCloud != m_strLicenseKey)
                {
                    CheckLicenseKey(strNewLicenseKeyFromCloud);
                }
            }

            if (m_strStatus == REGISTERED)
            {
                // this will only happen if both of the above were good AND the last one was valid and unexpired
                SetLastPositiveResult();
            }
            // and if m_strStatus is not "Registered" we are done, because we already
            // know it wasn't going to work on 2(b) and if there was an update on 3(a) then
            // it didn't work,either
        }

        /// <summary>
        /// checks the license key to see if it is valid and unexpired
        /// </summary>
        /// <param name="strLicenseKey">the license key to check - if this is not specified
        ///                             we will attempt to retrieve it from the database</param>
        /// <returns>the status, Error Message if any, and Success indicator in the appropriate local variables</returns>
        protected void CheckLicenseKey(string strLicenseKey)
        {
            try
            {
                DateTime dtExpirationDate;
                // first determine the license key - either from the database or from the one sent
                if (strLicenseKey != null)
                {
                    m_strLicenseKey = strLicenseKey;
                }
                else
                {
                    QueryExpression qe = new QueryExpression(m_ceinfoLicenseKey.EntityName);
                    qe.ColumnSet = new ColumnSet(new string[] { m_ceinfoLicenseKey.ValueField });
                    qe.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, m_ceinfoLicenseKey.NameFieldValue));
                    // Newest first: entry 0 is the key that is used, and every older duplicate is
                    // deleted below.
                    qe.AddOrder("createdon", OrderType.Descending);
                    EntityCollection ec = m_svc.RetrieveMultiple(qe);
                    // A missing record or value is a normal answer, not a failure: Success is true
                    // and the status is NOTREGISTERED.
                    if (ec.Entities.Count == 0 || !ec.Entities[0].Contains(m_ceinfoLicenseKey.ValueField))
                    {
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;
                    }
                    m_strLicenseKey = ec.Entities[0].GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField);
                    if (m_strLicenseKey == null)
                    {
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;
                    }
                    // if there are more records than this one, get rid of them
                    for (int nLevel = 1; nLevel < ec.Entities.Count; nLevel++)
                    {
                        try
                        {
                            m_svc.Delete(m_ceinfoLicenseKey.EntityName, ec.Entities[nLevel].Id);
                        }
                        catch (Exception)
                        {
                            // if the delete fails, it's a non-fatal error, and is not going to affect the 
                            // key getting validated, so just ignore the exception
                        }
                    }
                }
                dtExpirationDate = ValidateKeyGetExpirationDateBouncyCastle();
                m_bSuccess = true;
                // Compared against UTC. An expiry equal to the current time still counts as
                // REGISTERED.
                m_strStatus = dtExpirationDate.CompareTo(DateTime.UtcNow) >= 0 ? REGISTERED : EXPIRED;
            }
            catch (Exception eBad)
            {
                m_bSuccess = false;
                m_strErrorMessage = eBad.Message;
                // Status is cleared so a previous REGISTERED value cannot survive a failed check.
                m_strStatus = null;
            }
        }

        /// <summary>
        /// Validates the current license key against the current organization and feature.
        /// </summary>
        /// <exception cref="Exception">if an exception is thrown it MUST be caught and handled - probably 
        ///                             by simply disabling the application - by the caller.  Exception 
        ///                             may indicate that the key is invalid, the public key file was 
        ///                             corrupted, or any one of several other serious problems.</exception>
        /// <returns>the expiration date after which this key will cease to be a valid license key</returns>
        protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
        {
            return ValidateKeyGetExpirationDateBouncyCastle(m_strLicenseKey, m_idOrg, m_strUniqueOrgName, m_strFeatureCode);
        }

        /// <summary>
        /// Encapsulates all the internal details of validating a key, for providers or consumers of keys
        /// on this side of the transaction.  Note that using this method does NOT require the object
        /// (i.e. Activation Key Generator or Activation Key Viewer) to get a signature from the server,
        /// as we DO NOT trust the client-side application to self-report its result.
        /// </summary>
        /// <exception cref="Exception">if an exception is thrown it MUST be caught and handled - probably 
        ///                             by simply disabling the application - by the caller.  Exception 
        ///                             may indicate that the key is invalid, the public key file was 
        ///                             corrupted, or any one of several other serious problems.  To be 
        ///                             safe, alwayus catch the exception in which this is called, since this
        ///                             may be called from a number of different places and you don't want to 
        ///                             have the call solidified if it is only one client that blows up.</exception>
        /// <param name="strLicenseKey">the license key that was sent by the server</param>
        /// <param name="idOrg">the organization ID for which this license key was given</param>
        /// <param name="strUniqueOrgName">the unique organization name for which this license key was given</param>
        /// <param name="strFeatureCode">the feature for which this license key was given</param>
        /// <returns>the expiration date after which this key will cease to be a valid license key</returns>
        protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
        {
            // start by creating the LicenseKey object from the base64 string sent by the server to MAKE SURE
            // it's a valid license key
            LicenseKey lk = new LicenseKey(strLicenseKey);

            // The org and feature come from the caller, and only the expiry comes from the key. A
            // key signed for another org or feature therefore hashes differently and fails.
            var inf = new LicenseInfo()
            {
                OrgId = idOrg,
                OrgUniqueName = strUniqueOrgName,
                FeatureCode = strFeatureCode,
                ExpirationDate = lk.ExpirationDate
            };

            // The field order and encoding must be exactly what was signed, or every key fails.
            // See LicenseInfo.ToByteArray.
            byte[] input = inf.ToByteArray();


            Sha512Digest terribleDigest = new Sha512Digest();
            terribleDigest.BlockUpdate(input, 0, input.Length);
            byte[] computedHash = new byte[terribleDigest.GetDigestSize()];
            int nLength = terribleDigest.DoFinal(computedHash, 0);


            // at this point, nLength should be ostensibly equal to 512/8 or 64

            // now use public key to decrypt the signature (NOTE this is exactly the way the server side in
            // aklicgen did this step)
            Pkcs1Encoding ssEngine = new Pkcs1Encoding(new RsaEngine());
            // With PKCS#1 v1.5 padding, Init(false) on the public key lets ProcessBlock recover
            // the block that was signed with the private key. Padding that does not match makes
            // ProcessBlock throw.
            ssEngine.Init(false /* don't encrypt */, s_rkpPub);
            byte[] decryptedDigest = ssEngine.ProcessBlock(lk.Signature, 0, lk.Signature.Length);

            // the two should be identical.  must compare this way instead of comparing the
            // lengths because most likely decrypted version would have had a leading
            // one or more zeros stripped off when it was all converted to a BigInteger
            if (!DigestsAreEqual(computedHash, decryptedDigest))
            {
                throw new Exception("Invalid license key - signature validation failed");
            }
            return lk.ExpirationDate;
        }

        /// <summary>
        /// j is the number of bytes by which the digest is longer than the decrypted value. Those
        /// leading digest bytes must be zero, and the rest must match with an offset of j. Example:
        /// a 64-byte digest against 63 bytes gives j = 1. Byte 0 of the digest must then be 0, and
        /// digest[1..63] is compared with decrypted[0..62].
        /// </summary>
        protected static bool DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
        {
            // now compare digests
            int j = abytDigest.Length - abytDecryptedSignature.Length;
            for (int i = 0; i < abytDigest.Length; i++)
            {
                // that is to say, abytDigest is 64 bytes (512 bits)
                // and abytDecryptedSignature is 63 bytes (a single leading "zero" - all bits
                // clear - probably got trimmed off when the bytes were converted to BigInteger.)
                // in that case, j will be 1, and for i == 0 we require a zero in the first
                // byte of abytDigest, and start our comparison at byte index 1 of abytDigest
                // and byte index 0 of abytDecryptedSignature
                if (i < j)
                {
                    if (abytDigest[i] != 0)
                    {
                        return false;
                    }
                }
                else
                {
                    if (abytDigest[i] != abytDecryptedSignature[i - j])
                    {
                        return false;
                    }
                }
            }
            // if we get here they all matched
            return true;
        }

        /// <summary>
        /// if present, this is the object which can be called to get the updated license key, 
        /// either from the database or from out Web services
        /// </summary>
        private IGetLicenseKeyFromCloud m_licenseKeyCaller;

        public IGetLicenseKeyFromCloud LicenseKeyCaller
        {
            get
            {
                return m_licenseKeyCaller;
            }
            set
            {
                m_licenseKeyCaller = value;
            }
        }

        /// <summary>
        /// gets the latest license key, either through the LicenseKeyCaller (saving what it returns)
        /// or, if there is none, from the update key record in the database
        /// </summary>
        /// <returns>the latest license key</returns>
        protected string UpdateLicenseKeyFromCloud()
        {
            if (LicenseKeyCaller != null)
            {
                // The key is saved before it is checked, so a key that turns out to be invalid or
                // expired is stored anyway.
                string strLicenseKey = LicenseKeyCaller.CloudCallGetLicenseKey();
                LicenseKeyCaller.SaveLicenseKey(strLicenseKey);
                return strLicenseKey;
            }
            return UpdateKeyFromPOExtension();
        }

        /// <summary>
        /// reads the update key record from the database and returns the license key it holds
        /// </summary>
        /// <returns>the license key from the update key response</returns>
        protected string UpdateKeyFromPOExtension()
        {
            QueryExpression qe = new QueryExpression(m_ceinfoLicenseKey.EntityName);
            qe.ColumnSet = new ColumnSet(new string[] { m_ceinfoLicenseKey.ValueField });
            qe.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, "<update-key-name>"));
            qe.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.ValueField, ConditionOperator.Equal, "<update-key-value>"));
            EntityCollection ec = m_svc.RetrieveMultiple(qe);
            // Zero or several matching records both count as errors. Nothing is chosen among
            // duplicates.
            if (ec.Entities.Count != 1)
            {
                throw new Exception("Expected one update key record, but found " + ec.Entities.Count.ToString() + " records");
            }
            Entity ent = ec.Entities[0];
            if (!ent.Contains(m_ceinfoLicenseKey.ValueField))
            {
                throw new Exception("The update key record holds no value");
            }
            UpdateKeyResponse ukr = UpdateKeyResponse.DeserializeJSON(ent.GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField));
            // ukr.LicenseKey may be null, which DetermineStatus treats as "no new key".
            if (!ukr.Success)
            {
                throw new Exception("Updating the license key failed: " + ukr.ErrorMessage);
            }
            return ukr.LicenseKey;
        }

        /// <summary>
        /// Checks the current time and the last time it received a "Registered" response with a good license key and returns 
        /// whether or not that license verification is still "fresh" in the TrustLastPositiveResult time period (currently 
        /// set to 10 minutes.)
        /// 
        /// does this with thread-enabling lock on static objects so threads don't step on each other
        /// </summary>
        /// <returns>whether or not we had such a recent positive result</returns>
        protected static bool HadRecentPositiveResult()
        {
            TimeSpan ts;
            lock (s_objLockLastPosResult)
            {
                // Local time is used here and in SetLastPositiveResult, so both sides of the
                // subtraction use the same clock.
                ts = DateTime.Now.Subtract(s_dtLastPositiveResult);
            }
            // Example: a success 9 minutes 59 seconds ago is trusted, while one exactly 10 minutes
            // ago is not.
            return ts < s_tsTrustLastPositiveResult;
        }

        /// <summary>
        /// sets the last positive result, i.e. means we received a "Registered" response with a license key that determined
        /// "Registered" was confirmed 
        /// 
        /// does this with thread-enabling lock on static objects so threads don't step on each other
        /// </summary>
        protected static void SetLastPositiveResult()
        {
            // One timestamp is shared by all features and organisations in the process, so a
            // success for one also skips the check for the others for ten minutes.
            lock (s_objLockLastPosResult)
            {
                s_dtLastPositiveResult = DateTime.Now;
            }
        }
        #endregion
    }

    public class NoCurrentRegistrationException : Exception
    {
        public NoCurrentRegistrationException(string strMessage) : base(strMessage) { }
    }
}
