using log4net;

namespace LMDB.LoggingService
{
    /// <summary>
    /// Programmi logi. log4net seadistatakse App.config'i log4net sektsioonist, logifail on
    /// programmi kaustas.
    /// </summary>
    public static class CLogger
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CLogger));

        /// <summary>
        /// Kirjutab teate logisse antud tasemel. Tase leitakse nime järgi, sest ELogLevel'i
        /// numbrid ei järgi tõsidust.
        /// </summary>
        public static void WriteLog(ELogLevel level, string message)
        {
            logger.Logger.Log(typeof(CLogger), logger.Logger.Repository.LevelMap[level.ToString()], message, null);
        }
    }
}
