/*
 * Adds an Autofac registration extension that gives a component one shared instance within each
 * lifetime scope tagged with the reader factory's scope name.
 */
using System;

using Autofac.Builder;

namespace Ixdalin.OSSSO.OSDPForOSS
{
    public static class ContainerRegistrationExtensions
    {
        public static IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> InstancePerReader<TLimit, TActivatorData, TRegistrationStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> builder)
        {
            if (builder is null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Resolving outside a scope carrying this tag fails in Autofac, because no matching
            // scope exists.
            return builder.InstancePerMatchingLifetimeScope(OSDP.OsdpReaderFactory.LifetimeScopeName);
        }
    }
}
