// Stand-in for the Jotunn library: network compatibility declaration and sync event data.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    /// <summary>
    /// Carries no data in this stub, while Jotunn's version adds InitialSynchronization and
    /// ConfigFiles.
    /// </summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}
