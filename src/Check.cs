using System;

namespace Garretor.Comms
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// Returns <paramref name="value"/>, or throws <see cref="ArgumentNullException"/> when it is null.
        /// </summary>
        public static T NotNull<T>(T value, string parameterName)
        {
            if (value is null) throw new ArgumentNullException(parameterName);
            return value;
        }
    }
}
