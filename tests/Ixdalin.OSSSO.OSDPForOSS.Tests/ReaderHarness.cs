using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.Notifications;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using PhgSelectReader;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// Joins the library as its caller does (logging, MediatR, OsdpModule and the caller's card
    /// evaluation) and runs the reader stand-in in-process on a free loopback port.
    /// </summary>
    public sealed class ReaderHarness : IAsyncDisposable
    {
        public static readonly byte[] SecureChannelKey = Convert.FromHexString("A0A1A2A3A4A5A6A7A8A9AAABACADAEAF");

        public ReaderHarness(string cardKey = SelectReaderDevice.DefaultCardKey)
        {
            Device = new SelectReaderDevice(0, 1, Convert.FromHexString(cardKey), Convert.FromHexString(SelectReaderDevice.DefaultApplicationId));
            Device.Start();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<ReaderHarness>());
            services.AddSingleton(KeySetNotifications);
            var builder = new ContainerBuilder();
            builder.Populate(services);
            builder.RegisterModule<OsdpModule>();
            builder.RegisterInstance(Cards).As<ICardEvaluationService>();
            Container = builder.Build();
        }

        public SelectReaderDevice Device { get; }
        public IContainer Container { get; }
        public TestCardEvaluationService Cards { get; } = new TestCardEvaluationService();
        public ConcurrentQueue<ReaderSecureChannelKeySet> KeySetNotifications { get; } = new ConcurrentQueue<ReaderSecureChannelKeySet>();

        public ReaderConnectionContext Context(bool isSecureChannelKeySet = false, byte[] key = null) =>
            new ReaderConnectionContext(new IPEndPoint(IPAddress.Loopback, Device.Port), 9600, 1, isSecureChannelKeySet, key ?? SecureChannelKey);

        public IOsdpReader Start(bool isSecureChannelKeySet = false, byte[] key = null)
        {
            var reader = Container.Resolve<IOsdpReaderFactory>().Create(Context(isSecureChannelKeySet, key));
            reader.StartConnection();
            return reader;
        }

        /// <summary>
        /// Waits up to ten seconds until the device's printed lines since <paramref name="from"/> fulfil the condition.
        /// </summary>
        public List<string> WaitFor(Func<List<string>, bool> condition, int from = 0)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var log = Device.Log.Skip(from).ToList();
                if (condition(log))
                {
                    return log;
                }
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The device printed:\n" + string.Join("\n", log));
                Thread.Sleep(50);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Container.DisposeAsync();
            Device.Dispose();
        }
    }

    /// <summary>
    /// The caller's part: the access rights of a card come from its records, here a dictionary.
    /// </summary>
    public class TestCardEvaluationService : Dictionary<string, OssCardSpecification>, ICardEvaluationService
    {
        public Task<OssCardSpecification> GetCardSpecificationAsync(string codeData) =>
            Task.FromResult(TryGetValue(codeData, out var specification) ? specification : null);
    }

    public class KeySetHandler : INotificationHandler<ReaderSecureChannelKeySet>
    {
        private readonly ConcurrentQueue<ReaderSecureChannelKeySet> _notifications;

        public KeySetHandler(ConcurrentQueue<ReaderSecureChannelKeySet> notifications)
        {
            _notifications = notifications;
        }

        public async Task Handle(ReaderSecureChannelKeySet notification, CancellationToken cancellationToken)
        {
            // The caller stores that the reader holds its key, which takes a moment.
            await Task.Delay(300);
            _notifications.Enqueue(notification);
        }
    }
}
