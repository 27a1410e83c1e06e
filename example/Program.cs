// The library's caller, as an example: it hands in logging, MediatR and its own card evaluation,
// then creates, starts, configures and stops one reader. See README.md.
using System;
using System.Linq;
using System.Net;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.OSSSO.OSDPForOSS;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Example;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var portIndex = Array.IndexOf(args, "--port");
var port = portIndex >= 0 ? int.Parse(args[portIndex + 1]) : 4001;
var uids = args.Where((x, index) => !x.StartsWith("--") && (index == 0 || args[index - 1] != "--port"));

var services = new ServiceCollection();
services.AddLogging(x => x.AddSimpleConsole(options => options.SingleLine = true));
services.AddMediatR(x => x.RegisterServicesFromAssemblyContaining<EnrolledCards>());
var builder = new ContainerBuilder();
builder.Populate(services);
builder.RegisterModule<OsdpModule>();
builder.RegisterInstance(new EnrolledCards(uids)).As<ICardEvaluationService>();
await using var container = builder.Build();

var context = new ReaderConnectionContext(new IPEndPoint(IPAddress.Loopback, port), 9600, 1, args.Contains("--key-set"),
    Convert.FromHexString("E0E1E2E3E4E5E6E7E8E9EAEBECEDEEEF"));
var reader = container.Resolve<IOsdpReaderFactory>().Create(context);
reader.StartConnection();
reader.UpdateReaderConfiguration(new ReaderConfiguration("000102030405060708090A0B0C0D0E0F", "0000F5"));
Console.WriteLine("Press Enter to stop");
Console.ReadLine();
await reader.DisposeAsync();
