// Stand-in for the CRM host: the tracing service, writing each trace line to standard error.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public class TracingService : ITracingService
    {
        public void Trace(string format, params object[] args)
        {
            Console.Error.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
