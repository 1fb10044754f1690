/*
 * Serves requests from a calling web resource: each request string is an op code prefix followed
 * by a JSON body, and the op code selects tag retrieval for a record, tagging, untagging or name
 * autocomplete through HashTagOperation. Execute first rejects blank input and confirms solution
 * registration, then dispatches on the prefix. Each private operation strips the prefix,
 * deserializes a HashTagRequest, calls the operation and stores the outcome in the instance
 * fields. Execute catches every exception into the error message and always returns the JSON
 * string produced by ToJSONString, so callers read Success and ErrorMessage rather than catching
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerHashTag.Models;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Extensions
{
    [DataContract]
    public class HashTagExtension : POExtension
    {
        #region op codes
        // The JSON request follows the op code directly, e.g. "RetrieveHashTag|{...}".
        public const string RetrieveEntityTagsOp = "RetrieveEntityTags|";
        public const string CreateEntityTagOp = "CreateEntityTag|";
        public const string DeleteEntityTagOp = "DeleteEntityTag|";
        public const string RetrieveHashTagOp = "RetrieveHashTag|";
        #endregion

        #region fields
        /// <summary>
        /// Becomes true only after an operation call returns; an exception, a failed metadata check
        /// or an unmatched op code leaves it false.
        /// </summary>
        bool _success = false;
        /// <summary>
        /// Filled by the retrieve and autocomplete operations; create and delete leave it unset.
        /// </summary>
        List<TelriNia.Xrm.PowerPack.PowerHashTag.Models.HashTag> _hashtags;
        TelriNia.Xrm.PowerPack.PowerHashTag.Models.HashTag _hashtag;
        /// <summary>
        /// Empty means no error; the catch blocks in Execute and the metadata checks in
        /// TagsRetrieve write here.
        /// </summary>
        string _errMsg = "";
        #endregion

        #region properties
        /// <summary>
        /// Each property returns its backing field, so the JSON reflects whatever the last
        /// operation stored.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { }
        }
        [DataMember]
        public string ErrorMessage
        {
            get { return _errMsg; }
            set { }
        }
        [DataMember]
        public List<TelriNia.Xrm.PowerPack.PowerHashTag.Models.HashTag> HashTagList
        {
            get { return _hashtags; }
            set { }
        }
        [DataMember]
        public TelriNia.Xrm.PowerPack.PowerHashTag.Models.HashTag HashTag
        {
            get { return _hashtag; }
            set { }
        }
        #endregion

        #region Execute
        /// <summary>
        /// Execute returns a string value returned to calling web resource. 
        /// Parameters:
        ///     strParams - parameter string passed from the calling web resource. 
        ///     pvdr - CRM service provider.
        ///     svc - CRM service.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Confirm registration of the solution
            try
            {
                // Blank input is reported through the general catch below as ErrorMessage "Missing
                // parameters".
                if (String.IsNullOrWhiteSpace(strParams)) throw new ArgumentException("Missing parameters");
                // Runs before dispatch, so no tag operation executes unless registration is
                // confirmed; a failure lands in the NoCurrentRegistrationException catch.
                Registration.LicenseKeyStatus.ConfirmRegistration(new Registration.ConfigEntityInfo()
                {
                    EntityName = "poht_solutionconfigsetting",
                    NameField = "poht_settingname",
                    ValueField = "poht_settingvalue",
                    NameFieldValue = "solution_registration"
                }, "poht_registeredon", pvdr);
                // If no prefix matches, nothing runs: Success stays false and ErrorMessage stays
                // empty.
                if (strParams.StartsWith(RetrieveEntityTagsOp)) TagsRetrieve(strParams, RetrieveEntityTagsOp, pvdr, svc);
                else if (strParams.StartsWith(CreateEntityTagOp)) TagCreate(strParams, CreateEntityTagOp, pvdr, svc);
                else if (strParams.StartsWith(DeleteEntityTagOp)) TagDelete(strParams, DeleteEntityTagOp, pvdr, svc);
                else if (strParams.StartsWith(RetrieveHashTagOp)) TagAutocomplete(strParams, RetrieveHashTagOp, pvdr, svc);
            }
            catch (Registration.NoCurrentRegistrationException ex)
            {
                _errMsg = ex.Message;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                _errMsg = ex.Message;
                // The outer fault message is kept, and the detail message is appended after a
                // colon and tab only when it has visible text.
                if (ex.Detail != null)
                {
                    var msg = ex.Detail.Message;
                    if (!String.IsNullOrWhiteSpace(msg))
                    {
                        _errMsg += ":\t" + msg;
                    }
                }
            }
            catch (Exception ex)
            {
                _errMsg = ex.Message;
            }
            return ToJSONString();
        }
        #endregion

        #region private operations
        private void TagsRetrieve(string strParams, string OpCode, IServiceProvider pvdr, IOrganizationService svc)
        {
            var opLen = OpCode.Length;
            // The body must follow the op code; e.g. "CreateEntityTag|" is 16 characters, so a
            // string of exactly that length has no JSON and throws.
            if (strParams.Length > opLen)
            {
                var parametersString = strParams.Substring(opLen);
                var req = ConvertToHashTagRequest(parametersString);
                // Passing null creates a service that runs as the system user; it is used only for
                // the metadata read, while the tag query uses svc.
                var orgSvc = ((IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null);
                var eMeta = HashTagOperation.RetrieveEntityMetadata(req.EntityName, orgSvc);
                // Tagging relies on connections, so tags are read only when metadata exists and
                // connections are explicitly enabled; each failing case sets a message and returns
                // with Success false.
                if (eMeta == null)
                {
                    _errMsg = "Error. Cannot retrieve entity metadata for " + req.EntityName + ".";
                    return;
                }
                else if (eMeta.IsConnectionsEnabled == null)
                {
                    _errMsg = "Error. Connections disabled for entity " + req.EntityName
                        + ". HashTags are using connections for tagging entities and retrieve tag information. Consider enabling connections for the entity.";
                    return;
                }
                else if (!eMeta.IsConnectionsEnabled.Value)
                {
                    _errMsg = "Error. Connections disabled for entity " + req.EntityName + ". HashTags are using connections. ";
                    return;
                }
                // The entity's primary id attribute name from metadata is passed so the query can
                // match the record by its key column.
                _hashtags = HashTagOperation.RetrieveEntityTags(req.EntityId, req.EntityName, eMeta.PrimaryIdAttribute, svc);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException("String parameters are null");
            }
        }
        private void TagCreate(string strParams, string OpCode, IServiceProvider pvdr, IOrganizationService svc)
        {
            var opLen = OpCode.Length;
            if (strParams.Length > opLen)
            {
                var parametersString = strParams.Substring(opLen);
                var req = ConvertToHashTagRequest(parametersString);
                // The tag returned by TagEntity becomes the HashTag property in the response.
                _hashtag = HashTagOperation.TagEntity(req.HashTag, req.EntityId, req.EntityName, svc);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException("String parameters are null");
            }
        }
        private void TagDelete(string strParams, string OpCode, IServiceProvider pvdr, IOrganizationService svc)
        {
            var opLen = OpCode.Length;
            if (strParams.Length > opLen)
            {
                var parametersString = strParams.Substring(opLen);
                var req = ConvertToHashTagRequest(parametersString);
                // Only the tag's Id from the request is used here; its Name and Color are ignored.
                HashTagOperation.UnTagEntity(req.HashTag.Id, req.EntityId, svc);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException("String parameters are null");
            }
        }
        private void TagAutocomplete(string strParams, string OpCode, IServiceProvider pvdr, IOrganizationService svc)
        {
            var opLen = OpCode.Length;
            if (strParams.Length > opLen)
            {
                var parametersString = strParams.Substring(opLen);
                var req = ConvertToHashTagRequest(parametersString);
                // Only the tag's Name is used, as the prefix for matching tag names.
                _hashtags = HashTagOperation.RetrieveTagsBeginsWith(req.HashTag.Name, svc);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException("String parameters are null");
            }
        }

        /// <summary>
        /// Throws on malformed JSON, which Execute catches; the result is null if the payload does
        /// not yield a HashTagRequest.
        /// </summary>
        HashTagRequest ConvertToHashTagRequest(string strParams)
        {
            HashTagRequest req = null;
            // Encoding.Unicode yields UTF-16LE bytes, an encoding the JSON serializer detects when
            // reading.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(strParams)))
            {
                req = new DataContractJsonSerializer(typeof(HashTagRequest)).ReadObject(stream) as HashTagRequest;
            }
            return req;
        }
        #endregion
    }
}
