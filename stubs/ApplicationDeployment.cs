// Stand-in for ClickOnce's System.Deployment assembly, which Mono ships empty. It holds only what
// SatBrivaDorContext calls. This program is never a ClickOnce (network) deployment here, so
// IsNetworkDeployed is false and CurrentDeployment throws, as the framework does in that case.
using System;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidOperationException("Application identity is not set."); }
        }

        public Version CurrentVersion { get; private set; }
    }
}
