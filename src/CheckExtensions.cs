namespace Garretor.Comms.Extensions
{
    /// <summary>
    /// <see cref="Check"/> as extension methods.
    /// </summary>
    public static class CheckExtensions
    {
        /// <summary>
        /// Returns <paramref name="value"/>, or throws <see cref="System.ArgumentNullException"/> when it is null.
        /// </summary>
        public static T CheckNotNull<T>(this T value, string parameterName)
        {
            return Check.NotNull(value, parameterName);
        }
    }
}
