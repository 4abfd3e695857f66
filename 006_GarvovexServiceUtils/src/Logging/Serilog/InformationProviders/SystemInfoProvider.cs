using System;
using System.IO;

namespace Garvovex.ServiceUtils.Logging.Serilog.InformationProviders
{
    public class SystemInfoProvider : ISystemInfoProvider
    {
        public string User => Environment.UserName;

        public string Domain => Environment.UserDomainName;

        public string MachineName => Environment.MachineName;

        public string ServiceUser => Path.Combine(Domain, User);
    }
}
