/*
 * An ArgumentException subtype that only forwards its message to the base class.
 */
using System;

namespace Ixdalin.OSSSO.OSDPForOSS.Exceptions
{
    public class ManufacturerArgumentException: ArgumentException
    {
        public ManufacturerArgumentException(string message)
            : base(message)
        {
        }
    }
}
