/*
 * Checks that CLogger.WriteLog hands every ELogLevel value to log4net as the level of the same
 * name, with its message unchanged, by capturing the events in an in-memory appender.
 */
using System;
using System.Linq;
using LMDB.LoggingService;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace LMDB.Tests
{
    public class CLoggerTests
    {
        [Fact]
        public void Iga_tase_jouab_log4netti_selle_tasemena_koos_teatega()
        {
            var malu = new MemoryAppender();
            // Attaches malu to the log4net repository of CLogger's assembly, so events logged
            // through that repository are collected there.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(CLogger).Assembly), malu);

            var tasemed = Enum.GetValues(typeof(ELogLevel)).Cast<ELogLevel>().ToArray();
            foreach (var tase in tasemed)
                CLogger.WriteLog(tase, "teade " + tase);

            var sundmused = malu.GetEvents();
            // Sequence equality also checks count and order, and Enum.GetValues lists values in
            // ascending order.
            Assert.Equal(tasemed.Select(t => t.ToString()), sundmused.Select(s => s.Level.Name));
            Assert.Equal(tasemed.Select(t => "teade " + t), sundmused.Select(s => s.RenderedMessage));
        }
    }
}
