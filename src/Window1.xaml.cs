/*
 * Main-window code for a rental database. It shows clients, films, loans and two lists from the
 * stat adapter in seven list views. The user can add, change, delete and search clients and films,
 * create and return loans, and e-mail the client of a selected overdue row. Every database action
 * uses the one SqlConnection field: each method assigns it to a table adapter, opens it, runs its
 * query and closes it again, so no two of these methods may hold it open at the same time.
 * Handlers that change data close the connection and then call RefreshData, which reloads every
 * list view. Exceptions are not rethrown: each method shows a MessageBox, writes to CLogger and
 * leaves input checks to TextBoxExtension.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Xml.Linq;
using LMDB.LoggingService;

namespace LMDB
{
    /// <summary>
    /// Interaction logic for lmdb.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        //Defineerimine ja seotamine andmebaasidega
        System.Data.SqlClient.SqlConnection andmebaas = new System.Data.SqlClient.SqlConnection(@"Data Source=.\SQLEXPRESS;AttachDbFilename=|DataDirectory|\Andmebaas.mdf;Integrated Security=True;User Instance=True");
        /// <summary>
        /// Each method below sets an adapter's Connection to the shared andmebaas field before
        /// querying, so all these adapters work on that single connection. Its open or closed state
        /// is the one piece of state the handlers share.
        /// </summary>
        AndmebaasDataSetTableAdapters.KlientTableAdapter klientadapter = new AndmebaasDataSetTableAdapters.KlientTableAdapter();
        AndmebaasDataSetTableAdapters.FilmTableAdapter filmadapter = new AndmebaasDataSetTableAdapters.FilmTableAdapter();
        AndmebaasDataSetTableAdapters.LaenutusTableAdapter laenutusadapter = new AndmebaasDataSetTableAdapters.LaenutusTableAdapter();
        AndmebaasDataSetTableAdapters.StatAdapter stat = new AndmebaasDataSetTableAdapters.StatAdapter();
        AndmebaasDataSetTableAdapters.TableAdapterManager manager = new AndmebaasDataSetTableAdapters.TableAdapterManager();

        /// <summary>
        /// Sisseehitatud konstruktor, salvestab initiecter komponendid
        /// </summary>
        public Window1()
        {
            // InitializeComponent builds the controls declared in XAML, such as listView1 to
            // listView7 and the text boxes, which every handler below reads or fills.
            InitializeComponent();
        }
        /// <summary>
        /// Akna laadimisel kuvab kõik andmed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading the window fills every list view once. After that the lists change only
            // through RefreshData, the two search handlers or the two reset handlers.
            RefreshData();
        }

        /// <summary>
        /// Klientide võtmine andmebaasist kuvamaks.
        /// </summary>
        private void KuvaAndmed()
        {
            // Binds the client table to listView1 by setting its DataContext to the table's
            // DefaultView. button_Otsi later replaces this DataContext with search results, and
            // resetklient_Click calls this method to restore the full list.
            try
            {
                klientadapter.Connection = andmebaas;
                // Open throws InvalidOperationException if the shared connection is already open,
                // so callers must close it before calling this. That error would land in the
                // generic catch below and show a message instead of loading the list.
                andmebaas.Open();
                var dataTable = klientadapter.GetData();
                listView1.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // The SqlException branch tells the user and writes three ERROR entries: the
                // exception Source, its Message and a context line. The generic branch logs only
                // the Message. The other methods repeat this pattern.
                MessageBox.Show("Viga andmebaasiga, andmeid ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga kliendiandmete kuvamisel.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga kliendiandmete kuvamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            // This runs after the success path and after either catch, because both catch blocks
            // swallow the exception. Closing an already closed SqlConnection does nothing, so the
            // connection is left closed for the next caller.
            andmebaas.Close();
        }

        /// <summary>
        /// Same pattern as KuvaAndmed, for the film table and listView2. otsi_filmi_click replaces
        /// listView2's contents with search results, and resetfilm_Click calls this method to bring
        /// the full list back.
        /// </summary>
        private void KuvaFilmid()
        {
            try // TEEB KATSE
            {
                filmadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = filmadapter.GetData();
                listView2.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, filme ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga filmide kuvamisel.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga filmide kuvamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Fills listView3 from the GetKlientView query. Laenuta_Click reads the selected row here
        /// and takes its "id" column as the client id, so this query's result must keep that
        /// column.
        /// </summary>
        private void KuvaKlientView()
        {
            try
            {
                klientadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = klientadapter.GetKlientView();
                listView3.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, kliente ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga kliendiandmete kuvamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga kliendiandmete kuvamisega!", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Fills listView4 from GetFilmView. Laenuta_Click takes the selected row's "film_id"
        /// column as the film to lend, so the result must keep that column name.
        /// </summary>
        private void KuvaFilmView()
        {
            try // TEEB KATSE
            {
                filmadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = filmadapter.GetFilmView();
                listView4.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, filme ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga filmide kuvamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga filmide kuvamisega!", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Laenutuste näitamise algmeetod
        /// </summary>
        private void KuvaLaenutused()
        {
            // Fills listView5 with loans. tagasta_click_Click takes the selected row's
            // "laenutus_id" column as the loan to return.
            try
            {
                laenutusadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = laenutusadapter.GetLaenutused();
                listView5.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, laenutusi ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga laenutuste kuvamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga laenutuste kuvamisega!", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Uuendab kõiki ekraanil kuvatud tabeleid (peale muutmiste ja kustutamiste tegemist)
        /// </summary>
        private void RefreshData()
        {
            // Each call opens and closes the connection itself, so the connection must be closed
            // before RefreshData starts. A failure in one list is shown and logged without
            // stopping the later ones. With the database unreachable, the user can get one message
            // box per list.
            KuvaAndmed();
            KuvaFilmid();
            KuvaFilmView();
            KuvaKlientView();
            KuvaLaenutused();
            KuvaTop();
            KuvaHapudLaenutused();
        }

        /// <summary>
        /// Top laenutuste näitamise algmeetod
        /// </summary>
        private void KuvaTop()
        {
            try // TEEB KATSE
            {
                // KuvaTop and KuvaHapudLaenutused share the stat adapter and run one after the
                // other, each opening and closing the connection itself.
                stat.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = stat.HangiTopLaenutused();
                listView6.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, topi ei saa kuvada", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga top filmide kuvamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga top filmide kuvamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }
        /// <summary>
        /// Fills listView7 from HangiHapudLaenutused. saada_email_click takes the recipient from
        /// the selected row's "email" column, so the query result must carry that column.
        /// </summary>
        private void KuvaHapudLaenutused()
        {
            try // TEEB KATSE
            {
                stat.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = stat.HangiHapudLaenutused();
                listView7.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, üleaja laenutusi ei saa kuvada!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga laenutuste kuvamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga laenutuste kuvamisega!", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Lisab uue kliendi.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lisa_klient_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in this order: first name, last name, e-mail. The first that fails
            // writes a WARN entry and returns before the database is touched. This method itself
            // shows the user no message when validation fails.
            var fname = eesnimi.Text;
            var lname = perenimi.Text;
            var email = mail.Text;
            if (!TextBoxExtension.NimiIsValid(eesnimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Klienti ei saa lisada, eesnimi on tühi või sisaldab erimärke!");
                return;
            }
            if (!TextBoxExtension.NimiIsValid(perenimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Klienti ei saa lisada, perekonnanimi on tühi või sisaldab erimärke!");
                return;
            }

            if (!TextBoxExtension.emailIsValid(mail))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Klienti ei saa lisada, email ei ole õiges formaadis!");
                return;
            }


            try // TEEB KATSE
            {
                klientadapter.Connection = andmebaas;
                andmebaas.Open();
                // The new id is one more than the scalar returned by Unikaalne. For example, if it
                // returns 41, the client gets id 42.
                int max_id = Convert.ToInt32(klientadapter.Unikaalne()) + 1;
                klientadapter.LisaKlient(fname, lname, email, max_id);
                // The connection is closed before RefreshData because every Kuva method calls Open
                // on this same connection. The fields are cleared only after a successful insert,
                // so after a failure the user still has the typed data.
                andmebaas.Close();
                RefreshData();
                eesnimi.Clear();
                perenimi.Clear();
                mail.Clear();
                CLogger.WriteLog(ELogLevel.INFO, "Andmebaasi lisati klient: " + max_id + " " + fname + " " + lname + " " + email);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, klienti ei lisatud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga kliendi andmebaasi lisamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga kliendi lisamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            // This second close covers the case where an exception skipped the close inside the
            // try. When that close already ran, this one does nothing.
            andmebaas.Close();
        }

        /// <summary>
        /// Tühjendab kliendi sisestusväljad.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Clear(object sender, RoutedEventArgs e)
        {
            // Empties the client input fields, including the id field that the delete and change
            // handlers read. The list views are left unchanged.
            eesnimi.Text = "";
            perenimi.Text = "";
            mail.Text = "";
            id.Text = "";
        }

        /// <summary>
        /// Kustutab läbi valiku valitud kliendi
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Kustuta(object sender, RoutedEventArgs e)
        {
            // Deletion is keyed only by the id text field. The name and e-mail fields are read
            // just for the log line.
            var id_ = id.Text;
            var fname = eesnimi.Text;
            var lname = perenimi.Text;
            var email = mail.Text;
            // An empty or whitespace id stops here. Any other text that is not a number fails
            // later in Convert.ToInt32 with a FormatException, which the generic catch reports.
            if (string.IsNullOrWhiteSpace(id_))
            {
                MessageBox.Show("Vali klient!");
                CLogger.WriteLog(ELogLevel.WARN, "Klienti prooviti kustutada klienti valimata.");
                return;
            }

            try // TEEB KATSE
            {
                klientadapter.Connection = andmebaas;
                andmebaas.Open();
                int intid = Convert.ToInt32(id_);
                // The client is deleted only when KontrolliKustutamist returns no rows. If it
                // returns any row, the user is told the client has an active loan, the event is
                // logged and nothing changes.
                var dataTable = klientadapter.KontrolliKustutamist(intid);

                if (dataTable.Rows.Count == 0)
                {
                    klientadapter.KustutaKlient(intid);
                    andmebaas.Close();
                    RefreshData();
                    id.Clear();
                    eesnimi.Clear();
                    perenimi.Clear();
                    mail.Clear();
                    CLogger.WriteLog(ELogLevel.INFO, "Andmebaasist kustutati klient: " + id_ + " " + fname + " " + lname + " " + email);
                }
                else
                {
                    MessageBox.Show("Kliendil aktiivne laenutus!");
                    CLogger.WriteLog(ELogLevel.INFO, "Klienti " + fname + " " + lname + " ei saa kustutada, kuna kliendil on aktiivne laenutus!");
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, klienti ei kustutatud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga andmete kustutamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Muudab kliendi andmeid andmebaasis
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Muuda_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same name and e-mail checks as lisa_klient_Click, but the id field is not
            // checked before conversion. An empty id makes Convert.ToInt32 throw a
            // FormatException, which the generic catch turns into the change-error message.
            var fname = eesnimi.Text;
            var lname = perenimi.Text;
            var email = mail.Text;
            var id_ = id.Text;
            if (!TextBoxExtension.NimiIsValid(eesnimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Kliendi andmeid ei saa muuta, eesnimi " + fname + " on tühi või sisaldab erimärke!");
                return;
            }
            if (!TextBoxExtension.NimiIsValid(perenimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Kliendi andmeid ei saa muuta, perekonnanimi " + lname + " on tühi või sisaldab erimärke!");
                return;
            }
            if (!TextBoxExtension.emailIsValid(mail))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Kliendi andmeid ei saa muuta, e-mail-i " + email + " formaat on vale");
                return;
            }
            try
            {
                klientadapter.Connection = andmebaas;
                andmebaas.Open();
                int intid = Convert.ToInt32(id_);
                // At least one row from KontrolliMuutmist means the client exists and the update
                // runs. With no rows the method throws, so the generic catch shows the
                // change-error message and logs the thrown text.
                var dataTable = klientadapter.KontrolliMuutmist(intid);
                if (dataTable.Rows.Count != 0)
                {
                    klientadapter.MuudaKlienti(fname, lname, email, intid);
                    andmebaas.Close();
                    RefreshData(); // refresh
                    eesnimi.Clear(); // klearita
                    perenimi.Clear(); // klearita
                    mail.Clear(); // klearita
                    id.Clear(); // klearita
                    CLogger.WriteLog(ELogLevel.INFO, "Andmebaasis muudeti klienti: " + id_ + " " + fname + " " + lname + " " + email);
                }
                else
                {
                    throw new Exception("Pole sellist klienti");
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, kliendi andmeid ei muudetud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga andmete muutmisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Searches with whatever the three client fields hold and replaces listView1's DataContext
        /// with the result. How empty fields match is up to the OtsiKlient query. The full list
        /// returns only through resetklient_Click or RefreshData.
        /// </summary>
        private void button_Otsi(object sender, RoutedEventArgs e)
        {
            string fname = eesnimi.Text;
            string lname = perenimi.Text;
            string email = mail.Text;
            try // TEEB KATSE
            {
                klientadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = klientadapter.OtsiKlient(fname, lname, email);
                listView1.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga kliendi otsimisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga kliendi otsimisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Empties the four client fields. resetklient_Click calls this after reloading the full
        /// client list.
        /// </summary>
        private void reset_klient()
        {
            eesnimi.Text = null;
            perenimi.Text = null;
            mail.Text = null;
            id.Text = null;
        }

        private void reset_film()
        {
            filmi_nimi.Text = null;
            filmi_aasta.Text = null;
            filmi_id.Text = null;
            filmi_zanr.Text = null;
        }

        /// <summary>
        /// Undoes a client search: first reloads all clients into listView1, then clears the client
        /// fields.
        /// </summary>
        private void resetklient_Click(object sender, RoutedEventArgs e)
        {
            KuvaAndmed();
            reset_klient();
        }

        private void resetfilm_Click(object sender, RoutedEventArgs e)
        {
            KuvaFilmid();
            reset_film();
        }

        /// <summary>
        /// Only the name and the year are validated. The genre text goes to the database as typed,
        /// including when it is empty.
        /// </summary>
        private void lisa_film_click(object sender, RoutedEventArgs e)
        {
            var fname = filmi_nimi.Text;
            // fyear holds the year field's text. It is converted to int only after aastaIsValid
            // has passed.
            var fyear = filmi_aasta.Text;
            var fcategory = filmi_zanr.Text;
            if (!TextBoxExtension.FilmIsValid(filmi_nimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa lisada, nimi " + fname + " on tühi!");
                return;
            }
            if (!TextBoxExtension.aastaIsValid(filmi_aasta))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa lisada, aasta " + fyear + " ei vasta nõuetele!");
                return;
            }

            try
            {
                filmadapter.Connection = andmebaas;
                andmebaas.Open();
                // Same id scheme as for clients: one more than the film adapter's Unikaalne value,
                // so 7 gives 8.
                int max_id = Convert.ToInt32(filmadapter.Unikaalne()) + 1;
                int intyear = Convert.ToInt32(fyear);
                filmadapter.LisaFilm(max_id, fname, fcategory, intyear);
                andmebaas.Close();
                RefreshData();
                filmi_nimi.Clear();
                filmi_aasta.Clear();
                filmi_zanr.Clear();
                filmi_id.Clear();
                CLogger.WriteLog(ELogLevel.INFO, "Andmebaasi lisati film: " + fname + " " + fyear + " " + fcategory);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, filmi ei lisatud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga filmi andmebaasi lisamisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga filmi lisamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Checks the name and the year, and then requires a non-empty film id before the database
        /// is touched.
        /// </summary>
        private void muuda_film_click(object sender, RoutedEventArgs e)
        {
            var fname = filmi_nimi.Text;
            var fyear = filmi_aasta.Text;
            var fcategory = filmi_zanr.Text;
            var id_ = filmi_id.Text;
            if (!TextBoxExtension.FilmIsValid(filmi_nimi))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa muuta, filmi nimi on tühi.");
                return;
            }
            if (!TextBoxExtension.aastaIsValid(filmi_aasta))
            {
                CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa muuta, aasta " + fyear + " ei vasta nõuetele.");
                return;
            }
            if (string.IsNullOrWhiteSpace(id_)) {
                CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa muuta, filmi id on tühi.");
                return;
                }
            try
            {
                filmadapter.Connection = andmebaas;
                andmebaas.Open();
                int intid = Convert.ToInt32(id_);
                // A non-empty result from KontrolliMuutmist means the film exists and the update
                // runs. An empty result throws, and the generic catch shows the change-error
                // message.
                var dataTable = filmadapter.KontrolliMuutmist(intid);
                if (dataTable.Rows.Count != 0)
                {
                    // The year text is converted only inside the existence branch, after
                    // aastaIsValid accepted it earlier.
                    int intyear = Convert.ToInt32(fyear);
                    filmadapter.UuendaFilmi(fname, fcategory, intyear, intid);
                    andmebaas.Close();
                    RefreshData();
                    filmi_nimi.Clear();
                    filmi_aasta.Clear();
                    filmi_zanr.Clear();
                    filmi_id.Clear();
                    CLogger.WriteLog(ELogLevel.INFO, "Andmebaasis muudeti filmi: " + id_ + " " + fname + " " + fcategory + " " + fyear);
                }
                else
                {
                    throw new Exception("Pole sellist klienti");
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, filmi andmeid ei muudetud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga andmete muutmisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Mirrors client deletion: the film is deleted only when KontrolliKustutamist returns no
        /// rows. Any returned row is reported to the user as the film being on loan and is logged
        /// as a warning.
        /// </summary>
        private void kustuta_film_click(object sender, RoutedEventArgs e)
        {
            var fname = filmi_nimi.Text;
            var fyear = filmi_aasta.Text;
            var fcategory = filmi_zanr.Text;
            var id_ = filmi_id.Text;
            if (string.IsNullOrWhiteSpace(id_))
            {
                MessageBox.Show("Vali Film!");
                CLogger.WriteLog(ELogLevel.WARN, "Filmi prooviti kustutada ilma seda valimata.");
                return;
            }

            try // TEEB KATSE
            {
                filmadapter.Connection = andmebaas;
                andmebaas.Open();
                int intid = Convert.ToInt32(id_);
                var dataTable = filmadapter.KontrolliKustutamist(intid);
                if (dataTable.Rows.Count == 0)
                {
                    filmadapter.KustutaFilm(intid);
                    andmebaas.Close();
                    RefreshData();
                    filmi_nimi.Clear();
                    filmi_aasta.Clear();
                    filmi_zanr.Clear();
                    filmi_id.Clear();
                    CLogger.WriteLog(ELogLevel.INFO, "Andmebaasist kustutati film: " + id_ + " " + fname + " " + fyear + " " + fcategory);
                }
                else
                {
                    MessageBox.Show("Film on laenutuses");
                    CLogger.WriteLog(ELogLevel.WARN, "Filmi ei saa kustutada, film on laenutuses.");
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga, filmi ei kustutatud!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga andmete kustutamisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Runs the film search through the stat adapter, not filmadapter, and shows the result in
        /// listView2 until resetfilm_Click or RefreshData reloads it. The year is passed as raw
        /// text, without validation.
        /// </summary>
        private void otsi_filmi_click(object sender, RoutedEventArgs e)
        {
            var fname = filmi_nimi.Text;
            var fyear = filmi_aasta.Text;
            var fcategory = filmi_zanr.Text;
            try // TEEB KATSE
            {
                stat.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = stat.OtsiFilmi(fname, fcategory, fyear);
                listView2.DataContext = dataTable.DefaultView;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show("Viga andmebaasiga!", "Viga!");
                string sqlsource = "Source: " + ex.Source;
                string sqlmessage = "Message: " + ex.Message;
                CLogger.WriteLog(ELogLevel.ERROR, sqlsource);
                CLogger.WriteLog(ELogLevel.ERROR, sqlmessage);
                CLogger.WriteLog(ELogLevel.ERROR, "Viga filmi otsimisega.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Viga filmi otsimisel", "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Lisab uue laenutuse pärast kliendi laenutusajaloo ja laenutuste arvu kontrolli.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Laenuta_Click(object sender, RoutedEventArgs e)
        {
            // A client in listView3 and a film in listView4 must both be selected; SelectedIndex
            // is -1 when nothing is. The checks that follow each open and close the connection
            // separately. The history check asks the user whether to continue, and the loan-count
            // check ends the method when the limit is passed.
            if (listView3.SelectedIndex < 0 || listView4.SelectedIndex < 0)
            {
                MessageBox.Show("Viga: Kontrolli kas Klient, Film ja Tagastus kuupäev on valitud!");
                return;
            }
            // The rows are read as DataRowView, so the column names used here must match those of
            // the view queries that fill these lists.
            var valitudklient = listView3.Items.GetItemAt(listView3.SelectedIndex) as DataRowView;
            int klientID = Convert.ToInt32(valitudklient["id"]);
            var valitudfilm = listView4.Items.GetItemAt(listView4.SelectedIndex) as DataRowView;
            int filmID = Convert.ToInt32(valitudfilm["film_id"]);
            // The return date is the DatePicker's displayed text. LaenutusIsValid checks it first,
            // and later Convert.ToDateTime parses it using the current culture.
            string tagastus = datePicker1.Text;
            if (!TextBoxExtension.LaenutusIsValid(tagastus))
            {
                MessageBox.Show("Viga: Kontrolli kas Klient, Film ja Tagastus kuupäev on valitud!");
                return;
            }

            try
            {
                laenutusadapter.Connection = andmebaas;
                andmebaas.Open();
                var dataTable = laenutusadapter.KontrolliAjalugu(klientID); // andmetabel kus kontrolltul üle väljaastmel klient üle aja
                // Each check closes the connection right away so that the next step can call Open
                // on it again.
                andmebaas.Close();
                // Any row from KontrolliAjalugu brings up a Yes/No prompt. No ends the method
                // before any further query; Yes falls through to the next check.
                if (dataTable.Rows.Count > 0)
                {
                    MessageBoxResult result = MessageBox.Show("Sellel tegelasel on sutsu sitt laenutusajalugu", "Kas laenutame?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    switch (result)
                    {
                        case MessageBoxResult.Yes:
                            break;
                        case MessageBoxResult.No:
                            return;
                    }
                }

                stat.Connection = andmebaas;
                andmebaas.Open();
                var dataTable2 = stat.KontrolliLaenutust(klientID);
                andmebaas.Close();
                // The notice appears only when a row exists and its id column equals the selected
                // client id, compared as strings. For example, klientID 5 matches an id whose text
                // is "5".
                if (dataTable2.Rows.Count > 0 && dataTable2.Rows[0]["id"].ToString() == klientID.ToString()) // kompareerib kas klient tohib laenutada... etc
                {
                    MessageBox.Show("Sellel tegelasel on juba eelnev aktiivne laenutus!");
                }

                stat.Connection = andmebaas;
                andmebaas.Open();
                var scalar = stat.KontrolliMaxLaenutusi(klientID);
                andmebaas.Close();
                // The scalar from KontrolliMaxLaenutusi is converted to Int16. Counts of 0, 1 and
                // 2 pass; 3 or more shows a message and returns before anything is inserted.
                var laenutusteArv = Convert.ToInt16(scalar);
                if(laenutusteArv > 2) // kahele piiranguid pole
                {
                    MessageBox.Show("Ahnepäts!");
                    return;
                }

                laenutusadapter.Connection = andmebaas;
                andmebaas.Open();
                // The loan id is one more than laenutusadapter.Unikaalne, as for clients and
                // films.
                int max_id = Convert.ToInt32(laenutusadapter.Unikaalne()) + 1; // unikaalne laenutuse id
                // Inserting the loan and changing the film's state are two commands on the same
                // open connection, with no transaction. An exception from the second command
                // leaves the new loan in place and goes to the catch blocks.
                laenutusadapter.LisaLaenutus(max_id, klientID, filmID, Convert.ToDateTime(tagastus));
                laenutusadapter.MuudaFilmiOlekut(filmID);
                // filmadapter and klientadapter are not assigned a connection here. They use the
                // shared field, which KuvaFilmid and KuvaAndmed assigned during the first refresh.
                // The results are used only for the log line.
                var filminimi = filmadapter.LeiaFilm(filmID).ToString();
                var kliendieesnimi = klientadapter.LeiaKlient(klientID).ToString();
                MessageBox.Show("Laenutatud");
                // Closed before RefreshData, which reopens the connection once for each list.
                andmebaas.Close();
                RefreshData();
                CLogger.WriteLog(ELogLevel.INFO, kliendieesnimi + " laenutas filmi \"" + filminimi +"\" kuupäevani " + tagastus);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Unlike the other handlers, these catch blocks show the exception's own message,
                // so the user sees the database or conversion error directly.
                MessageBox.Show(ex.Message, "Viga!");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Viga!");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        /// <summary>
        /// Tagastamise nupu funktioon.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tagasta_click_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no loan selected, SelectedIndex is -1 and GetItemAt throws
                // ArgumentOutOfRangeException. The generic catch turns this into the prompt to
                // choose a loan, which is how a missing selection is handled.
                var tagastatavlaenutus = listView5.Items.GetItemAt(listView5.SelectedIndex) as DataRowView;
                int laenutus_id = Convert.ToInt32(tagastatavlaenutus["laenutus_id"]);
                laenutusadapter.Connection = andmebaas;
                andmebaas.Open();
                // The return date is taken from the local clock when the button is clicked.
                var tag_kuup = DateTime.Now;
                laenutusadapter.TagastaFilm(tag_kuup, laenutus_id); // sisestab laenutusele tagastuse kuupäeva
                laenutusadapter.MuudaFilmiOlekSaadavaks(laenutus_id); // muudaks saadaval filmile
                MessageBox.Show("Tagastatud");
                andmebaas.Close();
                RefreshData();
                CLogger.WriteLog(ELogLevel.INFO, "Film tagastatud");
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show(ex.Message, "Viga!");
                CLogger.WriteLog(ELogLevel.ERROR, "Viga tagastamisega: " + ex.Message);
            }
            catch (System.Exception ex)
            {
                // Every non-SQL exception is reported as a missing selection, even one from
                // another cause such as a failed conversion of laenutus_id. The log keeps the real
                // message.
                MessageBox.Show("Vali laenutus!", "Viga!");
                CLogger.WriteLog(ELogLevel.ERROR, "Viga laenutuse tagastamisel");
                CLogger.WriteLog(ELogLevel.ERROR, ex.Message);
            }
            andmebaas.Close();
        }

        private void btn_closeWin_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// DragMove throws InvalidOperationException unless the left mouse button is pressed. This
        /// handler therefore only works when wired to a left-button-down event.
        /// </summary>
        private void DragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove(); //liigutab akent
        }
        private void btn_minWin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized; // minimeerib akent
        }
        private void saada_email_click(object sender, RoutedEventArgs e)
        {
            // EmailData.xml is looked up in the folder of the running executable, found through
            // the Windows Forms Application class rather than the working directory.
            string userpath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); //Saan programmi asukoha kataloogi.
            // A row in listView7 is required, and its email column supplies the recipient. If that
            // column is empty, the method stops before the settings file is read.
            if (listView7.SelectedItem == null)
            {
                MessageBox.Show("Palun vali üle aja läinud tagastus!");
                return;
            }
            var üleaja = listView7.Items.GetItemAt(listView7.SelectedIndex) as DataRowView;
            string mail = Convert.ToString(üleaja["email"]);
            if (string.IsNullOrWhiteSpace(mail))
            {
                MessageBox.Show("Viga maili saatmisel");
                return;
            }
            try
            {
                // Load failures, such as a missing file or malformed XML, go to the outer catch,
                // which reports a settings-reading error.
                XDocument doc = XDocument.Load(userpath + @"\EmailData.xml"); // Valim e-maili seadete faili

                // Select runs lazily, so the Element lookups happen while the foreach enumerates.
                // An emailData element missing any of the six children throws
                // NullReferenceException there, and the outer catch reports it.
                var emailSettings = doc.Descendants("emailData").Select(emailData => new
                {
                    User = emailData.Element("User").Value,
                    Password = emailData.Element("Password").Value,
                    From = emailData.Element("From").Value,
                    Host = emailData.Element("Host").Value,
                    Port = emailData.Element("Port").Value,
                    Subject = emailData.Element("Subject").Value,
                });

                // One message is sent for each emailData element, each using that element's
                // settings. With no elements, nothing is sent and nothing is shown. With two, the
                // same recipient gets two messages.
                foreach (var emaildata in emailSettings)
                {
                    // Port is converted to int while the emailer is built, outside the inner try,
                    // so a non-numeric Port ends the loop through the outer catch.
                    WPFEmailer emailer = new WPFEmailer
                    {
                        User = emaildata.User,
                        Password = emaildata.Password,
                        From = emaildata.From,
                        To = mail,
                        Host = emaildata.Host,
                        Port = Convert.ToInt32(emaildata.Port),
                        Subject = emaildata.Subject,
                        Body = email_content.Text,
                    };

                    try
                    {
                        // A send failure is caught for that element alone: it is shown with the
                        // full exception text and logged, and the loop moves to the next settings
                        // entry. The body text box is cleared only after a send succeeds.
                        emailer.SendEmail(); //saadab e-maili. 
                        email_content.Text = "";
                        MessageBox.Show("Mail saadetud.");
                        CLogger.WriteLog(ELogLevel.INFO, "Kiri hapu laenu kohta saadetud aadressile " + mail + " sisuga: " + emailer.Body);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error:" + ex.ToString());
                        CLogger.WriteLog(ELogLevel.ERROR, "Ei saanud kirja saata aadressile " + mail);
                    }

                }
            }
            catch (Exception em)
            {
                MessageBox.Show("Viga e-maili andmete lugemisega\n" + em.Message, "Viga");
                CLogger.WriteLog(ELogLevel.ERROR, "Viga xml failist e-maili andmete lugemisega, ei saa kirja saata");
                CLogger.WriteLog(ELogLevel.ERROR, em.Message);
            }
        }
    }
}
