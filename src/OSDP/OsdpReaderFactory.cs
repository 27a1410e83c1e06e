using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
  /// <summary>
  /// Factory for OSDP readers
  /// </summary>
  public class OsdpReaderFactory : IOsdpReaderFactory
  {
    /// <summary>
    /// The tag of the lifetime scope created per reader
    /// </summary>
    public const string LifetimeScopeName = "session";
    private readonly ILifetimeScope _lifetimeScope;

    /// <summary>
    /// Instantiate <see cref="OsdpReaderFactory"/>
    /// </summary>
    /// <param name="lifetimeScope">Shared lifetime scope</param>
    public OsdpReaderFactory(ILifetimeScope lifetimeScope)
    {
      // The shared parent scope. Each reader gets its own child scope under it.
      _lifetimeScope = lifetimeScope ?? throw new System.ArgumentNullException(nameof(lifetimeScope));
    }

    /// <inheritdoc cref="IOsdpReaderFactory"/>
    public IOsdpReader Create(ReaderConnectionContext context)
    {
      if (context == null)
      {
        throw new System.ArgumentNullException(nameof(context));
      }
      // The tagged child scope gives each reader its own context instance and per-session
      // registrations. The reader disposes this scope in DisposeAsync.
      var childScope = _lifetimeScope.BeginLifetimeScope(LifetimeScopeName, (builder) =>
      {
        builder.RegisterInstance(context)
          .SingleInstance();
      });

      return childScope.Resolve<IOsdpReader>();
    }
  }
}
