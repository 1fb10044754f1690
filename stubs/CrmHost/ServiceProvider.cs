// Stand-in for the CRM host: the service provider that the server passes to IPlugin.Execute. It
// hands out the execution context, a factory for the organization service and the tracing service.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public class ServiceProvider : IServiceProvider
    {
        private readonly IPluginExecutionContext _context;
        private readonly IOrganizationServiceFactory _factory;
        private readonly ITracingService _tracer = new TracingService();

        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service)
        {
            _context = context;
            _factory = new OrganizationServiceFactory(service);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return _context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return _factory;
            if (serviceType == typeof(ITracingService)) return _tracer;
            return null;
        }
    }
}
