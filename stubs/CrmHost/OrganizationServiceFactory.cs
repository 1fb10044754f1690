// Stand-in for the CRM host: the factory that hands out the organization service. The stand-in
// keeps no security roles, so every user, and the system user (null), gets the same service.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService _service;

        public OrganizationServiceFactory(IOrganizationService service)
        {
            _service = service;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _service;
        }
    }
}
