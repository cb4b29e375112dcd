using System;
namespace AspStateHost {
    /// <summary>
    /// The clock the state host measures its restart age with.
    /// </summary>
    public class Clock {
        /// <summary>
        /// The current time in whole seconds since the Unix epoch.
        /// </summary>
        public static long UnixSeconds() {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
