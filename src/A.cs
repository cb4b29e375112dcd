using System;
namespace AspStateHost {
    /// <summary>
    /// The clock the state host measures its restart age with.
    /// </summary>
    public class A {
        /// <summary>
        /// The current time in whole seconds since the Unix epoch.
        /// </summary>
        public static long i() {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
