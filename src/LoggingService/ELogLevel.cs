/*
 * Names log levels, numbered from one, so default zero matches none.
 */
using log4net;
using log4net.Appender;

namespace LMDB.LoggingService
{
    public enum ELogLevel
    {
        /// <summary>
        /// Values follow alphabetical order, so comparing numbers does not rank severity.
        /// </summary>
        DEBUG = 1,
        ERROR = 2,
        FATAL = 3,
        INFO = 4,
        WARN = 5
    }
}
