/*
 * Blocks the operation on a pht_solution record named "Default Solution" while any other
 * pht_solution record exists, reading the name from the pre-image registered as "Image". Records
 * with any other name pass through without a query.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Plugins
{
    public class RemoveSolution : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider.GetService(typeof(ITracingService)) == null) {
               throw new InvalidPluginExecutionException("Could not get Tracing Service.");
            }

            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Queries run as context.UserId, so only rows that this user can read count when
            // checking for other solutions.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // This setting is process-wide and is not limited to this call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // A missing key and a null image are both rejected, before any attribute is read.
            if (!context.PreEntityImages.Contains("Image") || context.PreEntityImages["Image"] == null)
            {
                throw new Exception("Image was not found.");
            }

            var entity = context.PreEntityImages["Image"];

            if (!entity.Contains("pht_name"))
            {
                throw new Exception("Image does not contain the solution name.");
            }

            // Exact, case-sensitive match, so "default solution" skips the check and is allowed.
            if (entity["pht_name"].ToString() == "Default Solution")
            {
                var qe = new QueryExpression("pht_solution");

                qe.ColumnSet.AddColumns("pht_solutionid", "pht_name");

                // The record being deleted is left out, so any other pht_solution row is enough to
                // block the removal; fetching one row is all that is needed.
                qe.Criteria.AddCondition("pht_solutionid", ConditionOperator.NotEqual, entity.Id);
                qe.TopCount = 1;

                var results = service.RetrieveMultiple(qe);

                // With TopCount 1 the count is 0 or 1, and 1 means another solution exists.
                if (results.Entities.Count > 0)
                {
                    throw new InvalidPluginExecutionException("Cannot delete Default, another PowerHashTag solution already exists");
                }

            }
        }
    }
}
