/*
 * Collects organization, calling-user and configured PowerPack details for a support form inside a
 * plug-in call and returns them through the inherited ToJSONString. The constructor keeps the
 * configuration dictionary. Execute then fills the private fields in order: organization data and
 * user data come from the caller's service, and the configuration values plus the PowerPack
 * version come from a service created for a null user id. Each helper traces its error and
 * rethrows it. That leaves Execute as the one place that turns a failure into Success false with
 * ErrorMessage text, and it returns the JSON string either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract()]
    public class SupportFormExtension : POExtension
    {
        /// <summary>
        /// Only Execute and its helpers write these fields. Their defaults (false, null,
        /// Guid.Empty, -1 for the user count) are what the properties report for any value not
        /// reached before a failure.
        /// </summary>
        private bool _success = false;
        private string _errormessage = null;
        private Guid _orgid = Guid.Empty;
        private string _orgname = null;
        private string _internalurl = null;
        private string _orgversion = null;
        private Guid _userid = Guid.Empty;
        private string _userfirstname = null;
        private string _userlastname = null;
        private string _useremailaddress = null;
        private string _featurecode = null;
        private string _powerpackname = null;
        private string _powerpackversion = null;
        private int _usercount = -1;
        private string _supportpageurl = null;
        private string _featureportalurl = null;

        /// <summary>
        /// The reference passed to the constructor is stored as is, not copied, so later changes
        /// the caller makes to that dictionary are seen by GetParamValues.
        /// </summary>
        private readonly Dictionary<string, string> _extensionParams;

        public SupportFormExtension(Dictionary<string, string> extensionParams)
        {
            // A null dictionary stops construction with InvalidPluginExecutionException, so
            // GetParamValues can use _extensionParams without a null check.
            if (extensionParams != null)
            {
                _extensionParams = extensionParams;
            }
            else
            {
                throw new InvalidPluginExecutionException("Invalid Config Params Passed! Contact Administrator");
            }
        }

        [DataMember]
        public bool Success
        {
            get { return _success; }
            // The setter throws away any assigned value, so the property reports only what Execute
            // stored in the field; every property below follows the same pattern.
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return _errormessage; }
            set { }
        }

        [DataMember]
        public Guid OrgId
        {
            get { return _orgid; }
            set { }
        }

        [DataMember]
        public string OrgName
        {
            get { return _orgname; }
            set { }
        }

        [DataMember]
        public string InternalUrl
        {
            get { return _internalurl; }
            set { }
        }

        [DataMember]
        public string OrgVersion
        {
            get { return _orgversion; }
            set { }
        }

        [DataMember]
        public Guid UserId
        {
            get { return _userid; }
            set { }
        }

        [DataMember]
        public string UserFirstName
        {
            get { return _userfirstname; }
            set { }
        }

        [DataMember]
        public string UserLastName
        {
            get { return _userlastname; }
            set { }
        }

        [DataMember]
        public string UserEmailAddress
        {
            get { return _useremailaddress; }
            set { }
        }

        [DataMember]
        public string FeatureCode
        {
            get { return _featurecode; }
            set { }
        }

        [DataMember]
        public string PowerPackName
        {
            get { return _powerpackname; }
            set { }
        }

        [DataMember]
        public string PowerPackVersion
        {
            get { return _powerpackversion; }
            set { }
        }

        [DataMember]
        public int UserCount
        {
            get { return _usercount; }
            set { }
        }

        [DataMember]
        public string SupportPageUrl
        {
            get { return _supportpageurl; }
            set { }
        }

        [DataMember]
        public string FeaturePortalUrl
        {
            get { return _featureportalurl; }
            set { }
        }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            //setup tracing
            ITracingService tsvc = (ITracingService)pvdr.GetService(typeof(ITracingService));
            // The execution context supplies the organization id, organization name and user id
            // read below.
            IPluginExecutionContext pcontext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // In the Xrm SDK, a null user id gives a service that runs as the SYSTEM user; only
            // GetParamValues uses it, for the po_powerpack lookup.
            IOrganizationService svcAdmin = factory.CreateOrganizationService(null);

            tsvc.Trace("Start of Execution. Timestamp: " + DateTime.Now.ToString());
            tsvc.Trace(string.Format("CorrelationID: {0} OperationID: {1}", pcontext.CorrelationId.ToString(), pcontext.OperationId.ToString()));

            try
            {
                tsvc.Trace("Start of Org Values");

                _orgid = pcontext.OrganizationId;

                tsvc.Trace(string.Format("OrgId: {0}", OrgId));

                // Out arguments refer to the fields themselves, so a value written before a helper
                // throws stays set. For example, if the endpoint lookup fails, OrgName, OrgVersion
                // and UserCount are still filled while InternalUrl keeps its earlier value.
                GetOrgInfo(pcontext, svc, tsvc, out _orgname, out _orgversion, out _usercount, out _internalurl);
                tsvc.Trace("OrgName: " + (OrgName ?? "null"));
                tsvc.Trace("OrgVersion: " + (OrgVersion ?? "null"));
                tsvc.Trace(string.Format("UserCount: {0}", this.UserCount));

                tsvc.Trace("Start of User Values");
                _userid = pcontext.UserId;
                tsvc.Trace(string.Format("UserId: {0}", UserId));

                // Uses the caller's service, so the systemuser read runs under whatever user that
                // service was created for.
                GetUserValues(UserId, svc, tsvc, out _userfirstname, out _userlastname, out _useremailaddress);
                tsvc.Trace("UserFirstName: " + (UserFirstName ?? "null"));
                tsvc.Trace("UserLastName: " + (UserLastName ?? "null"));
                tsvc.Trace("UserEmailAddress: " + (UserEmailAddress ?? "null"));

                tsvc.Trace("Start Param Values");
                // Requires the four configuration keys; a missing key or blank powerpack_name
                // throws, which the catch below turns into a failed result.
                GetParamValues(_extensionParams, svcAdmin, tsvc, out _featurecode, out _powerpackname, out _powerpackversion, out _supportpageurl, out _featureportalurl);
                tsvc.Trace("FeatureCode: " + (FeatureCode ?? "null"));
                tsvc.Trace("PowerPackName: " + (PowerPackName ?? "null"));
                tsvc.Trace("PowerPackVersion: " + (PowerPackVersion ?? "null"));
                tsvc.Trace("SupportPageUrl: " + (SupportPageUrl ?? "null"));

                //everything executed
                _success = true;
                tsvc.Trace(string.Format("Event Success Value: {0} Message will be thrown.", Success));
            }
            catch (Exception ex)
            {
                tsvc.Trace("Error: " + ex.ToString());
                // Success is reset because an exception can only come before the true assignment,
                // and ex.ToString() stores the type, message and stack trace as ErrorMessage.
                _success = false;
                _errormessage = ex.ToString();
            }
            finally
            {
                tsvc.Trace("End of Plugin Timestamp: " + DateTime.Now.ToString());
            }
            // Runs after the finally block on both the success and the failure path, so the caller
            // always gets a string and never the exception itself.
            return ToJSONString();
        }

        private void GetOrgInfo(IPluginExecutionContext pcontext, IOrganizationService svc, ITracingService tsvc, out string orgname, out string orgversion, out int usercount, out string internalurl)
        {
            try
            {
                tsvc.Trace("Executing Retrieve Current Org Request");
                // Supplies the unique name, the version and the endpoint table read below.
                RetrieveCurrentOrganizationRequest retCurOrgReq = new RetrieveCurrentOrganizationRequest();
                RetrieveCurrentOrganizationResponse retCurOrgRes = (RetrieveCurrentOrganizationResponse)svc.Execute(retCurOrgReq);

                tsvc.Trace("Executing Retrieve Organization Resources Request");
                // Supplies CurrentNumberOfActiveUsers; UserCount.GetCount sends the same request.
                RetrieveOrganizationResourcesRequest retOrgResReq = new RetrieveOrganizationResourcesRequest();
                RetrieveOrganizationResourcesResponse retOrgResRes = (RetrieveOrganizationResourcesResponse)svc.Execute(retOrgResReq);

                tsvc.Trace("Setting OrgName From Context");
                // The context's organization name wins, and UniqueName from the retrieved detail
                // is used only when that name is null.
                orgname = pcontext.OrganizationName ?? retCurOrgRes.Detail.UniqueName;

                tsvc.Trace("Set OrgVersion from Current Org Retrieval Detail");
                orgversion = retCurOrgRes.Detail.OrganizationVersion;

                tsvc.Trace("Setting UserCount from Org Resources Retrieval");
                usercount = retOrgResRes.OrganizationResources.CurrentNumberOfActiveUsers;

                tsvc.Trace("Setting Web App From Endpoint");
                // The Endpoints indexer throws if there is no WebApplication entry, and the catch
                // below rethrows that to Execute.
                internalurl = retCurOrgRes.Detail.Endpoints[EndpointType.WebApplication];
            }
            catch (Exception ex)
            {
                tsvc.Trace("Error: " + ex.ToString());
                throw;
            }
        }


        private void GetUserValues(Guid userId, IOrganizationService svc, ITracingService tsvc, out string userfirstname, out string userlastname, out string useremailaddress)
        {
            try
            {
                // Retrieve raises a fault when no systemuser row has this id, and that fault ends
                // up as Execute's ErrorMessage.
                tsvc.Trace("Attempting to Retrieve User Entity");
                //Get User Entity
                Entity userEnt = svc.Retrieve("systemuser", userId, new ColumnSet("firstname", "lastname", "internalemailaddress"));

                // GetAttributeValue<string> returns null for a column that is absent from the
                // returned row, so an empty name or email comes back as null rather than failing.
                tsvc.Trace("User Entity Retrieved Successfully. Reading Values");
                //userfirstname
                userfirstname = userEnt.GetAttributeValue<string>("firstname");
                //userlastname
                userlastname = userEnt.GetAttributeValue<string>("lastname");
                //useremailaddress
                useremailaddress = userEnt.GetAttributeValue<string>("internalemailaddress");

            }
            catch (Exception ex)
            {
                tsvc.Trace("Error: " + ex.ToString());
                throw;
            }
        }

        private void GetParamValues(Dictionary<string, string> extensionParams, IOrganizationService svcAdmin, ITracingService tsvc, out string featurecode, out string powerpackname, out string powerpackversion, out string supportpageurl, out string featureportalurl)
        {
            // Set up front because the version is assigned only when a matching record with
            // po_version exists, and an out parameter must be assigned on every return path.
            powerpackversion = null;
            try
            {
                // The && chain stops at the first missing key. For example, without
                // "support_page_url" the last lookup is skipped and the ArgumentException below is
                // thrown. Apart from powerpack_name, the values are checked only for presence, not
                // content.
                tsvc.Trace("Validate Param Values Exist");
                //extensionparam keys
                if (!(extensionParams.TryGetValue("feature_code", out featurecode)
                    && extensionParams.TryGetValue("powerpack_name", out powerpackname)
                    && extensionParams.TryGetValue("support_page_url", out supportpageurl)
                    && extensionParams.TryGetValue("feature_portal_url", out featureportalurl)
                    ))
                {
                    throw (new ArgumentException("Parameter feature_code, powerpack_name, support_page_url, feature_portal_url Not Found"));
                }

                //Admin Org Service Call here for featurecode entity to get Version
                if (string.IsNullOrWhiteSpace(powerpackname)) { throw (new ArgumentException("PowerPack Code Not In App Config as Expected. code: " + (powerpackname ?? "null"))); }

                tsvc.Trace("Attempting to Retrieve Feature Entity");
                //Get Entity
                QueryExpression qExFt = new QueryExpression("po_powerpack")
                {
                    ColumnSet = new ColumnSet("po_version")
                };
                // An exact match on po_name, using the configured powerpack_name.
                qExFt.Criteria.AddCondition("po_name", ConditionOperator.Equal, powerpackname);
                // With several matching rows the first is taken, and the query sets no order; with
                // none, ftEnt is null and the version stays null.
                Entity ftEnt = svcAdmin.RetrieveMultiple(qExFt).Entities.FirstOrDefault();

                //Set if attribute is available
                if (ftEnt != null)
                {
                    if (ftEnt.Contains("po_version"))
                    {
                        powerpackversion = ftEnt.GetAttributeValue<string>("po_version");
                    }
                }
            }
            catch (Exception ex)
            {
                tsvc.Trace("Error: " + ex.ToString());
                // A bare throw keeps the original stack trace for Execute's ErrorMessage.
                throw;
            }
        }
    }
}
