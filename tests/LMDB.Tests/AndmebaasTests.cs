/*
 * Tests the table adapters against a fresh database in each test. The constructor starts a
 * TdsServer on a temporary file, runs the schema script and points all four adapters at one
 * SqlConnection. Ava opens that connection around a single call and always closes it, which
 * Skalaar and Muuda require. LisaKlient, LisaFilm, Laenuta and Tagasta chain adapter calls into
 * whole operations, so ids start at 1 in every test and the asserts can rely on them. Dispose
 * clears the connection pool, then stops the server and deletes the file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using LMDB.AndmebaasDataSetTableAdapters;
using Stubs.SqlServer;
using Xunit;

namespace LMDB.Tests
{
    /// <summary>
    /// The table adapters on the SQL Server stand-in, with the schema made from src/Andmebaas.sql,
    /// called in the order of Window1's handlers, each call between Open and Close.
    /// </summary>
    public class AndmebaasTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file empty; the server uses it as its database file, and
        /// Dispose deletes it.
        /// </summary>
        readonly string fail = Path.GetTempFileName();
        readonly TdsServer server;
        readonly SqlConnection andmebaas;
        readonly KlientTableAdapter klientadapter = new KlientTableAdapter();
        readonly FilmTableAdapter filmadapter = new FilmTableAdapter();
        readonly LaenutusTableAdapter laenutusadapter = new LaenutusTableAdapter();
        readonly StatAdapter stat = new StatAdapter();

        public AndmebaasTests()
        {
            // The server picks a free loopback port, so the connection string can only be built
            // after this line.
            server = new TdsServer(fail);
            // The server accepts any login, so the user and password only need to be present.
            // Encrypt=false keeps the client from asking for TLS.
            andmebaas = new SqlConnection("Data Source=127.0.0.1," + server.Port + ";User ID=lmdb;Password=lmdb;Encrypt=false");
            // The schema script is read from the working directory and runs as one batch. It has
            // to run before any adapter call.
            Ava(() => new SqlCommand(File.ReadAllText("Andmebaas.sql"), andmebaas).ExecuteNonQuery());
            // All four adapters share this one connection object, so Ava opening it serves
            // whichever adapter the lambda calls.
            klientadapter.Connection = filmadapter.Connection = laenutusadapter.Connection = stat.Connection = andmebaas;
        }

        public void Dispose()
        {
            // Clearing the pool before the server stops lets the pooled session go, and the file
            // is deleted only after that.
            SqlConnection.ClearPool(andmebaas);
            server.Dispose();
            File.Delete(fail);
        }

        T Ava<T>(Func<T> paring)
        {
            // The finally block closes the connection even when the call throws, so a test that
            // expects a SqlException can keep using the connection.
            andmebaas.Open();
            try { return paring(); }
            finally { andmebaas.Close(); }
        }

        int LisaKlient(string eesnimi, string perenimi, string email)
        {
            // With an empty table, Unikaalne returns 0, so the first client gets id 1 and the
            // second gets 2.
            int id = Ava(() => Convert.ToInt32(klientadapter.Unikaalne()) + 1);
            Ava(() => klientadapter.LisaKlient(eesnimi, perenimi, email, id));
            return id;
        }

        int LisaFilm(string nimi, string zanr, int aasta)
        {
            int id = Ava(() => Convert.ToInt32(filmadapter.Unikaalne()) + 1);
            Ava(() => filmadapter.LisaFilm(id, nimi, zanr, aasta));
            return id;
        }

        // Laenuta_Click after its checks: the loan, the film's state, the names for the log.
        int Laenuta(int klientID, int filmID, DateTime tagastus)
        {
            // The whole loan runs inside one Ava, so all five calls share a single open
            // connection.
            return Ava(() =>
            {
                int max_id = Convert.ToInt32(laenutusadapter.Unikaalne()) + 1;
                laenutusadapter.LisaLaenutus(max_id, klientID, filmID, tagastus);
                // Without this call the film would stay in GetFilmView.
                laenutusadapter.MuudaFilmiOlekut(filmID);
                // LeiaFilm and LeiaKlient return null for an unknown id, so ToString would throw
                // here unless both ids exist.
                Assert.NotEmpty(filmadapter.LeiaFilm(filmID).ToString());
                Assert.NotEmpty(klientadapter.LeiaKlient(klientID).ToString());
                return max_id;
            });
        }

        // tagasta_click_Click: the return time, then the loan's film is available again.
        void Tagasta(int laenutus_id)
        {
            // The two counts are added only so the lambda returns a value for Ava. The second
            // update finds the film through the loan id.
            Ava(() => laenutusadapter.TagastaFilm(DateTime.Now, laenutus_id) + laenutusadapter.MuudaFilmiOlekSaadavaks(laenutus_id));
        }

        static int[] Veerg(DataTable tabel, string nimi)
        {
            // Converts every cell to int, so the result compares with int arrays whatever integer
            // type the reader produced.
            return tabel.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[nimi])).ToArray();
        }

        [Fact]
        public void Klient_lisatakse_muudetakse_otsitakse_ja_kustutatakse_kui_laenutust_pole()
        {
            Assert.Equal(1, LisaKlient("Mari", "Maasikas", "mari@example.com"));
            Assert.Equal(2, LisaKlient("Jüri", "Jõgi", "jyri@example.com"));
            // Reusing id 1 must raise SqlException, and Ava still closes the connection
            // afterwards.
            Assert.Throws<SqlException>(() => Ava(() => klientadapter.LisaKlient("Mari", "Teine", "m@example.com", 1)));

            Assert.Single(Ava(() => klientadapter.KontrolliMuutmist(1)).Rows);
            // Id 9 was never added, so the table is empty.
            Assert.Empty(Ava(() => klientadapter.KontrolliMuutmist(9)).Rows);
            Assert.Equal(1, Ava(() => klientadapter.MuudaKlienti("Mari", "Mustikas", "mari@example.ee", 1)));
            var mari = Ava(() => klientadapter.GetData()).Rows[0];
            // ItemArray follows the order of the SELECT columns.
            Assert.Equal(new object[] { 1, "Mari", "Mustikas", "mari@example.ee" }, mari.ItemArray);

            Assert.Equal(new[] { 1 }, Veerg(Ava(() => klientadapter.OtsiKlient("", "must", "")), "id"));
            Assert.Equal(new[] { 2 }, Veerg(Ava(() => klientadapter.OtsiKlient("Jü", "", "example.com")), "id"));
            // Three empty texts become %%, which matches every client.
            Assert.Equal(new[] { 1, 2 }, Veerg(Ava(() => klientadapter.OtsiKlient("", "", "")), "id"));

            // The first client gets an open loan and the second has none, so only the second can
            // be deleted.
            Laenuta(1, LisaFilm("Kevade", "draama", 1969), DateTime.Today.AddDays(7));
            Assert.Single(Ava(() => klientadapter.KontrolliKustutamist(1)).Rows);
            Assert.Empty(Ava(() => klientadapter.KontrolliKustutamist(2)).Rows);
            Assert.Equal(1, Ava(() => klientadapter.KustutaKlient(2)));
            Assert.Equal(new[] { 1 }, Veerg(Ava(() => klientadapter.GetKlientView()), "id"));
        }

        [Fact]
        public void Film_lisatakse_muudetakse_otsitakse_ja_kustutatakse_kui_see_pole_laenutuses()
        {
            Assert.Equal(1, LisaFilm("Kevade", "draama", 1969));
            Assert.Equal(2, LisaFilm("Viimne reliikvia", "seiklus", 1969));
            // The genre is stored empty, so 'sõja' can match this film only after the update.
            Assert.Equal(3, LisaFilm("Nimed marmortahvlil", "", 2002));

            Assert.Single(Ava(() => filmadapter.KontrolliMuutmist(3)).Rows);
            Assert.Equal(1, Ava(() => filmadapter.UuendaFilmi("Nimed marmortahvlil", "sõjafilm", 2002, 3)));
            // The update leaves olek at 'saadaval'.
            Assert.Equal(new object[] { 3, "Nimed marmortahvlil", "sõjafilm", 2002, "saadaval" }, Ava(() => filmadapter.GetData()).Rows[2].ItemArray);

            // The year text '1969' matches both 1969 films.
            Assert.Equal(new[] { 1, 2 }, Veerg(Ava(() => stat.OtsiFilmi("", "", "1969")), "film_id"));
            Assert.Equal(new[] { 2 }, Veerg(Ava(() => stat.OtsiFilmi("reliikvia", "", "")), "film_id"));
            Assert.Equal(new[] { 3 }, Veerg(Ava(() => stat.OtsiFilmi("", "sõja", "200")), "film_id"));
            // The filters are joined with AND, so a name and a genre taken from different films
            // give no rows.
            Assert.Empty(Ava(() => stat.OtsiFilmi("Kevade", "seiklus", "")).Rows);

            // Film 1 goes on loan, so only film 2 can be deleted, leaving films 1 and 3.
            Laenuta(LisaKlient("Mari", "Maasikas", "mari@example.com"), 1, DateTime.Today.AddDays(7));
            Assert.Single(Ava(() => filmadapter.KontrolliKustutamist(1)).Rows);
            Assert.Empty(Ava(() => filmadapter.KontrolliKustutamist(2)).Rows);
            Assert.Equal(1, Ava(() => filmadapter.KustutaFilm(2)));
            Assert.Equal(new[] { 1, 3 }, Veerg(Ava(() => filmadapter.GetData()), "film_id"));
        }

        [Fact]
        public void Laenutus_viib_filmi_laenutatavate_hulgast_ja_loeb_kliendi_laenutused()
        {
            int klient = LisaKlient("Mari", "Maasikas", "mari@example.com");
            int teine = LisaKlient("Jüri", "Jõgi", "jyri@example.com");
            int kevade = LisaFilm("Kevade", "draama", 1969);
            LisaFilm("Viimne reliikvia", "seiklus", 1969);
            // A new client has no late history and no open loans, and the count is 0.
            Assert.Empty(Ava(() => laenutusadapter.KontrolliAjalugu(klient)).Rows);
            Assert.Empty(Ava(() => stat.KontrolliLaenutust(klient)).Rows);
            Assert.Equal(0, Convert.ToInt16(Ava(() => stat.KontrolliMaxLaenutusi(klient))));

            int laenutus = Laenuta(klient, kevade, DateTime.Today.AddDays(7));

            // The loaned film leaves GetFilmView, so only film 2 is left there.
            Assert.Equal(new[] { 2 }, Veerg(Ava(() => filmadapter.GetFilmView()), "film_id"));
            var laenatud = Assert.Single(Ava(() => laenutusadapter.GetLaenutused()).Rows.Cast<DataRow>());
            Assert.Equal(laenutus, laenatud["laenutus_id"]);
            Assert.Equal("Kevade", laenatud["nimi"]);
            Assert.Equal(DateTime.Today.AddDays(7), laenatud["tagastus"]);
            // Compared as text, because id is klient_id renamed in the query.
            Assert.Equal(klient.ToString(), Ava(() => stat.KontrolliLaenutust(klient)).Rows[0]["id"].ToString());
            Assert.Equal(1, Convert.ToInt16(Ava(() => stat.KontrolliMaxLaenutusi(klient))));
            Assert.Equal(0, Convert.ToInt16(Ava(() => stat.KontrolliMaxLaenutusi(teine))));

            // Three open loans give a count of 3.
            Laenuta(klient, 2, DateTime.Today.AddDays(7));
            Laenuta(klient, LisaFilm("Nimed marmortahvlil", "sõjafilm", 2002), DateTime.Today.AddDays(7));
            Assert.Equal(3, Convert.ToInt16(Ava(() => stat.KontrolliMaxLaenutusi(klient))));
        }

        [Fact]
        public void Tagastus_teeb_filmi_saadavaks_ja_hiline_tagastus_jaab_ajalukku()
        {
            int klient = LisaKlient("Mari", "Maasikas", "mari@example.com");
            int kevade = LisaFilm("Kevade", "draama", 1969);
            int reliikvia = LisaFilm("Viimne reliikvia", "seiklus", 1969);
            // The loan ids run opposite to the film ids, so a loan id taken for a film id shows.
            int hiline = Laenuta(klient, reliikvia, DateTime.Today.AddDays(-1));
            int otseaegne = Laenuta(klient, kevade, DateTime.Today.AddDays(1));

            // Returning the on-time loan brings its film back. The overdue loan is still open and
            // already shows in the history.
            Tagasta(otseaegne);
            Assert.Equal(new[] { kevade }, Veerg(Ava(() => filmadapter.GetFilmView()), "film_id"));
            Assert.Equal(new[] { hiline }, Veerg(Ava(() => laenutusadapter.GetLaenutused()), "laenutus_id"));
            Assert.Equal(new[] { hiline }, Veerg(Ava(() => laenutusadapter.KontrolliAjalugu(klient)), "laenutus_id"));

            // After return the late loan stays in the history, because its tagastatud is later
            // than tagastus.
            Tagasta(hiline);
            Assert.Equal(new[] { kevade, reliikvia }, Veerg(Ava(() => filmadapter.GetFilmView()), "film_id"));
            Assert.Empty(Ava(() => laenutusadapter.GetLaenutused()).Rows);
            Assert.Empty(Ava(() => stat.KontrolliLaenutust(klient)).Rows);
            Assert.Equal(new[] { hiline }, Veerg(Ava(() => laenutusadapter.KontrolliAjalugu(klient)), "laenutus_id"));
        }

        [Fact]
        public void Statistika_naitab_enim_laenutatud_filme_ja_tahtaja_uletanud_laenutusi()
        {
            int mari = LisaKlient("Mari", "Maasikas", "mari@example.com");
            int juri = LisaKlient("Jüri", "Jõgi", "jyri@example.com");
            int kevade = LisaFilm("Kevade", "draama", 1969);
            int reliikvia = LisaFilm("Viimne reliikvia", "seiklus", 1969);
            LisaFilm("Nimed marmortahvlil", "sõjafilm", 2002);
            // This loan is returned at once, yet HangiTopLaenutused still counts it.
            Tagasta(Laenuta(mari, reliikvia, DateTime.Today.AddDays(-2)));
            int hapu = Laenuta(juri, reliikvia, DateTime.Today.AddDays(-1));
            Laenuta(mari, kevade, DateTime.Today.AddDays(1));

            var top = Ava(() => stat.HangiTopLaenutused());
            // The third film was never loaned, so it is absent from the top list.
            Assert.Equal(new[] { "Viimne reliikvia", "Kevade" }, top.Rows.Cast<DataRow>().Select(r => r["nimi"]));
            Assert.Equal(new[] { 2, 1 }, Veerg(top, "laenutusi"));

            var hapud = Ava(() => stat.HangiHapudLaenutused());
            // Only the open loan past its due date is listed. The returned loan and the one due
            // tomorrow are not.
            Assert.Equal(new[] { hapu }, Veerg(hapud, "laenutus_id"));
            Assert.Equal("jyri@example.com", hapud.Rows[0]["email"]);
        }
    }
}
