using System.Windows;

// log4net loeb oma seaded App.config'ist (LMDB.exe.config).
[assembly: log4net.Config.XmlConfigurator]

namespace LMDB
{
    /// <summary>
    /// Programmi algus: avab peaakna (lmdb.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
