using System;
using System.ServiceModel;
using Xunit;

namespace Evtelio.Tests
{
    /// <summary>
    /// The online service stand-in, hosted where App.config points the client references.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:38731/EvtelioOnlineSvc";
        public ServiceHost Host;

        public ServiceFixture() { Host = EvtelioOnlineSvc.Program.Start(Url); }

        public void Dispose() { Host.Close(); }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
