using System;

namespace Launcher.Core.Instances
{
    // Payload for creating an instance. Carries the pending install so the
    // first-launch install can pick up where the user's choices left off.
    public sealed record CreateInstanceRequest
    {
        /// <summary>
        /// Required: every object initializer must set Name and Version or it will not compile.
        /// </summary>
        public required string Name { get; init; }
        public required string Version { get; init; }
        public string Loader { get; init; }
        public string LoaderVersion { get; init; }
        public int? MemoryMin { get; init; }
        public int? MemoryMax { get; init; }
        public string Icon { get; init; }
        public PendingInstall PendingInstall { get; init; }
        public string JoinServer { get; init; }
    }

    // Domain exceptions.
    public sealed class InstanceNotFoundException : Exception
    {
        /// <summary>
        /// A null id concatenates as empty, so the message then ends after the colon.
        /// </summary>
        public InstanceNotFoundException(string id) : base("Instance not found: " + id) { }
    }

    public sealed class InstanceBusyException : Exception
    {
        public InstanceBusyException(string id) : base("Instance is busy: " + id) { }
    }
}
