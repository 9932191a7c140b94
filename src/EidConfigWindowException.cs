/*
 * Application exception type that only carries a caller-supplied message.
 */
namespace eIDConfig {
    using System;

    public class EidConfigWindowException : ApplicationException {
        public EidConfigWindowException(string message) : base(message) {}
    }
}
