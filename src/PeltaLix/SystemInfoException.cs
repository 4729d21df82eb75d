using System;

namespace PeltaLix
{
    /// <summary>
    /// Thrown by the ISystemInfo adapters when the component is not ready or refuses a call.
    /// </summary>
    class SystemInfoException : Exception
    {
        public SystemInfoException(string message)
            : base(message)
        {
        }
    }
}
