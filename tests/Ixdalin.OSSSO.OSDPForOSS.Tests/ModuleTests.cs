using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// What OsdpModule joins: per-reader scopes, refused contexts and per-connection logging.
    /// </summary>
    public class ModuleTests
    {
        private static readonly ReaderConnectionContext Context =
            new ReaderConnectionContext(new IPEndPoint(IPAddress.Loopback, 4001), 9600, 1, false, new byte[16]);

        [Fact]
        public async Task PerReaderPartsResolveOncePerSessionAndBadContextsAreRefused()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<OsdpModule>();
            await using var container = builder.Build();
            await using var first = container.BeginLifetimeScope(OsdpReaderFactory.LifetimeScopeName, x => x.RegisterInstance(Context));
            await using var second = container.BeginLifetimeScope(OsdpReaderFactory.LifetimeScopeName, x => x.RegisterInstance(Context));

            Assert.Same(first.Resolve<IConnectionBus>(), first.Resolve<IConnectionBus>());
            Assert.NotSame(first.Resolve<IBusReader>(), second.Resolve<IBusReader>());
            Assert.Throws<DependencyResolutionException>(() => container.Resolve<IBusReader>());
            Assert.Throws<ArgumentNullException>(() => container.Resolve<IOsdpReaderFactory>().Create(null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ReaderConnectionContext(Context.EndPoint, 0, 1, false, new byte[16]));
            Assert.Throws<ArgumentNullException>(() => new ReaderConnectionContext(Context.EndPoint, 9600, 1, false, null));
        }

        [Fact]
        public void EachConnectionLogsUnderItsOwnCategory()
        {
            var provider = new CategoryProvider();
            var factory = new ConnectionLoggerFactory(LoggerFactory.Create(x => x.AddProvider(provider)));

            factory.CreateLogger(Context.EndPoint);

            Assert.Equal("UpdateReaderConnectionLog.127.0.0.1_4001", Assert.Single(provider.Categories));
            Assert.Throws<ArgumentNullException>(() => factory.CreateLogger(null));
        }

        private sealed class CategoryProvider : ILoggerProvider
        {
            public List<string> Categories { get; } = new List<string>();

            public ILogger CreateLogger(string categoryName)
            {
                Categories.Add(categoryName);
                return NullLogger.Instance;
            }

            public void Dispose()
            {
            }
        }
    }
}
