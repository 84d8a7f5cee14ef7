/*
 * Runs the program's SQL against the Klient, Film and Laenutus tables through one shared base
 * class. Each public adapter method builds a fixed SQL text, wraps every value in a new
 * SqlParameter and passes both to Tabel, Skalaar or Muuda, which create the command on the shared
 * Connection through Kask. Tabel returns rows as a DataTable, Skalaar returns the first cell, and
 * Muuda returns the changed-row count. A film's olek moves between 'saadaval' and 'laenutuses' as
 * loans are added and returned, and a loan counts as open while tagastatud is NULL.
 */
using System.Data;
using System.Data.SqlClient;

namespace LMDB.AndmebaasDataSetTableAdapters
{
    /// <summary>
    /// Adapterite ühine osa. Päringud käivad ühendusel, mille Window1 annab ja ise avab ning sulgeb.
    /// Iga väärtus läheb päringusse parameetrina.
    /// </summary>
    public abstract class Adapter
    {
        /// <summary>
        /// Shared by every call on this adapter. It must already be open before Skalaar or Muuda
        /// run, because ExecuteScalar and ExecuteNonQuery do not open a closed connection.
        /// </summary>
        public SqlConnection Connection { get; set; }

        protected DataTable Tabel(string sql, params SqlParameter[] parameetrid)
        {
            var tabel = new DataTable();
            using (var kask = Kask(sql, parameetrid))
            {
                // Fill opens a closed connection itself and closes it again afterwards, and it
                // leaves an open one open. The filled table is detached, so it stays usable after
                // the command is disposed.
                new SqlDataAdapter(kask).Fill(tabel);
            }
            return tabel;
        }

        protected object Skalaar(string sql, params SqlParameter[] parameetrid)
        {
            using (var kask = Kask(sql, parameetrid))
            {
                // Gives the first column of the first row. It returns a null reference when the
                // query returns no rows and DBNull when that cell is NULL, and callers convert the
                // result themselves.
                return kask.ExecuteScalar();
            }
        }

        protected int Muuda(string sql, params SqlParameter[] parameetrid)
        {
            using (var kask = Kask(sql, parameetrid))
            {
                // Returns the number of rows the statement changed, so 0 means no row matched the
                // given id.
                return kask.ExecuteNonQuery();
            }
        }

        private SqlCommand Kask(string sql, SqlParameter[] parameetrid)
        {
            // Every call builds a new command with newly created parameters, so no SqlParameter is
            // ever attached to two commands.
            var kask = new SqlCommand(sql, Connection);
            kask.Parameters.AddRange(parameetrid);
            return kask;
        }
    }

    public class KlientTableAdapter : Adapter
    {
        public DataTable GetData()
        {
            return Tabel("SELECT id, eesnimi, perenimi, email FROM Klient ORDER BY id");
        }

        public DataTable GetKlientView()
        {
            return GetData();
        }

        /// <summary>
        /// Suurim kliendi id, tühjas tabelis 0.
        /// </summary>
        public object Unikaalne()
        {
            // Callers add one for the next id: an empty table gives 0, so the first client gets 1,
            // and with ids 1 and 2 stored the next is 3.
            return Skalaar("SELECT COALESCE(MAX(id), 0) FROM Klient");
        }

        public int LisaKlient(string eesnimi, string perenimi, string email, int id)
        {
            // The id comes from the caller and is written exactly as given.
            return Muuda("INSERT INTO Klient (id, eesnimi, perenimi, email) VALUES (@id, @eesnimi, @perenimi, @email)",
                new SqlParameter("@id", id), new SqlParameter("@eesnimi", eesnimi),
                new SqlParameter("@perenimi", perenimi), new SqlParameter("@email", email));
        }

        public DataTable KontrolliMuutmist(int id)
        {
            // Returns one row when the id exists and an empty table otherwise, so Rows.Count tells
            // whether the client is there.
            return Tabel("SELECT id, eesnimi, perenimi, email FROM Klient WHERE id = @id", new SqlParameter("@id", id));
        }

        public int MuudaKlienti(string eesnimi, string perenimi, string email, int id)
        {
            // Overwrites all three text fields at once. It returns 1 when the id exists and 0 when
            // it does not.
            return Muuda("UPDATE Klient SET eesnimi = @eesnimi, perenimi = @perenimi, email = @email WHERE id = @id",
                new SqlParameter("@eesnimi", eesnimi), new SqlParameter("@perenimi", perenimi),
                new SqlParameter("@email", email), new SqlParameter("@id", id));
        }

        /// <summary>
        /// Kliendi tagastamata laenutused: iga rida keelab kustutamise.
        /// </summary>
        public DataTable KontrolliKustutamist(int id)
        {
            // Only loans with NULL tagastatud are selected, so a client whose loans were all
            // returned gives an empty table.
            return Tabel("SELECT laenutus_id FROM Laenutus WHERE klient_id = @id AND tagastatud IS NULL", new SqlParameter("@id", id));
        }

        public int KustutaKlient(int id)
        {
            return Muuda("DELETE FROM Klient WHERE id = @id", new SqlParameter("@id", id));
        }

        /// <summary>
        /// Kliendid, kelle väljad sisaldavad antud tekste; tühi tekst sobib kõigile.
        /// </summary>
        public DataTable OtsiKlient(string eesnimi, string perenimi, string email)
        {
            // Each text becomes %text%, so 'ikas' matches 'Mustikas' and an empty text becomes %%,
            // which matches any non-NULL value. A NULL column never satisfies LIKE, and percent or
            // underscore typed by the user act as wildcards.
            return Tabel("SELECT id, eesnimi, perenimi, email FROM Klient WHERE eesnimi LIKE @eesnimi AND perenimi LIKE @perenimi AND email LIKE @email ORDER BY id",
                new SqlParameter("@eesnimi", "%" + eesnimi + "%"), new SqlParameter("@perenimi", "%" + perenimi + "%"),
                new SqlParameter("@email", "%" + email + "%"));
        }

        public object LeiaKlient(int id)
        {
            // Null when no client has this id, because no row comes back.
            return Skalaar("SELECT eesnimi FROM Klient WHERE id = @id", new SqlParameter("@id", id));
        }
    }

    public class FilmTableAdapter : Adapter
    {
        public DataTable GetData()
        {
            return Tabel("SELECT film_id, nimi, zanr, aasta, olek FROM Film ORDER BY film_id");
        }

        /// <summary>
        /// Laenutamiseks saadaval filmid.
        /// </summary>
        public DataTable GetFilmView()
        {
            // Lists only films whose olek is exactly 'saadaval'. MuudaFilmiOlekut moves a film out
            // of this list and MuudaFilmiOlekSaadavaks brings it back.
            return Tabel("SELECT film_id, nimi, zanr, aasta, olek FROM Film WHERE olek = 'saadaval' ORDER BY film_id");
        }

        public object Unikaalne()
        {
            // Largest film_id, or 0 for an empty table; callers add one to get the next id.
            return Skalaar("SELECT COALESCE(MAX(film_id), 0) FROM Film");
        }

        public int LisaFilm(int film_id, string nimi, string zanr, int aasta)
        {
            // Every new film starts as 'saadaval', so it appears in GetFilmView at once.
            return Muuda("INSERT INTO Film (film_id, nimi, zanr, aasta, olek) VALUES (@film_id, @nimi, @zanr, @aasta, 'saadaval')",
                new SqlParameter("@film_id", film_id), new SqlParameter("@nimi", nimi),
                new SqlParameter("@zanr", zanr), new SqlParameter("@aasta", aasta));
        }

        public DataTable KontrolliMuutmist(int film_id)
        {
            return Tabel("SELECT film_id, nimi, zanr, aasta, olek FROM Film WHERE film_id = @film_id", new SqlParameter("@film_id", film_id));
        }

        public int UuendaFilmi(string nimi, string zanr, int aasta, int film_id)
        {
            // olek is left unchanged, so editing a film that is on loan keeps it out of
            // GetFilmView.
            return Muuda("UPDATE Film SET nimi = @nimi, zanr = @zanr, aasta = @aasta WHERE film_id = @film_id",
                new SqlParameter("@nimi", nimi), new SqlParameter("@zanr", zanr),
                new SqlParameter("@aasta", aasta), new SqlParameter("@film_id", film_id));
        }

        /// <summary>
        /// Filmi tagastamata laenutused: iga rida keelab kustutamise.
        /// </summary>
        public DataTable KontrolliKustutamist(int film_id)
        {
            // As for clients, only unreturned loans block deletion.
            return Tabel("SELECT laenutus_id FROM Laenutus WHERE film_id = @film_id AND tagastatud IS NULL", new SqlParameter("@film_id", film_id));
        }

        public int KustutaFilm(int film_id)
        {
            return Muuda("DELETE FROM Film WHERE film_id = @film_id", new SqlParameter("@film_id", film_id));
        }

        public object LeiaFilm(int film_id)
        {
            // Null when the film id is unknown.
            return Skalaar("SELECT nimi FROM Film WHERE film_id = @film_id", new SqlParameter("@film_id", film_id));
        }
    }

    public class LaenutusTableAdapter : Adapter
    {
        /// <summary>
        /// Tagastamata laenutused koos kliendi, filmi ja tagastuse kuupäevaga.
        /// </summary>
        public DataTable GetLaenutused()
        {
            // The inner joins drop a loan whose client or film row is absent.
            return Tabel("SELECT L.laenutus_id, K.eesnimi, K.perenimi, F.nimi, L.laenutatud, L.tagastus FROM Laenutus L " +
                "JOIN Klient K ON K.id = L.klient_id JOIN Film F ON F.film_id = L.film_id WHERE L.tagastatud IS NULL ORDER BY L.laenutus_id");
        }

        public object Unikaalne()
        {
            // With loans 1 and 2 stored this returns 2, so the next loan gets 3.
            return Skalaar("SELECT COALESCE(MAX(laenutus_id), 0) FROM Laenutus");
        }

        /// <summary>
        /// Kliendi laenutused, mis tagastati hiljem kui lubatud või on tähtaja möödudes tagastamata.
        /// </summary>
        public DataTable KontrolliAjalugu(int klient_id)
        {
            // Worked cases: due yesterday and returned today is listed because tagastatud >
            // tagastus, and due yesterday and still open is listed because tagastus < GETDATE(). A
            // loan due tomorrow and still open is not listed. A late return stays listed for good.
            return Tabel("SELECT laenutus_id FROM Laenutus WHERE klient_id = @klient_id AND " +
                "(tagastatud > tagastus OR (tagastatud IS NULL AND tagastus < GETDATE()))", new SqlParameter("@klient_id", klient_id));
        }

        public int LisaLaenutus(int laenutus_id, int klient_id, int film_id, System.DateTime tagastus)
        {
            // laenutatud comes from the server clock and tagastatud stays NULL, which makes the
            // loan open for every check that tests tagastatud IS NULL. The film's olek is not
            // touched here, so MuudaFilmiOlekut must follow.
            return Muuda("INSERT INTO Laenutus (laenutus_id, klient_id, film_id, laenutatud, tagastus) VALUES (@laenutus_id, @klient_id, @film_id, GETDATE(), @tagastus)",
                new SqlParameter("@laenutus_id", laenutus_id), new SqlParameter("@klient_id", klient_id),
                new SqlParameter("@film_id", film_id), new SqlParameter("@tagastus", tagastus));
        }

        public int MuudaFilmiOlekut(int film_id)
        {
            // Takes a film id, unlike MuudaFilmiOlekSaadavaks.
            return Muuda("UPDATE Film SET olek = 'laenutuses' WHERE film_id = @film_id", new SqlParameter("@film_id", film_id));
        }

        public int TagastaFilm(System.DateTime tagastatud, int laenutus_id)
        {
            // Once tagastatud is set, the loan drops out of GetLaenutused, the deletion checks and
            // the open-loan counts.
            return Muuda("UPDATE Laenutus SET tagastatud = @tagastatud WHERE laenutus_id = @laenutus_id",
                new SqlParameter("@tagastatud", tagastatud), new SqlParameter("@laenutus_id", laenutus_id));
        }

        /// <summary>
        /// Teeb laenutuse filmi uuesti saadavaks; saab laenutuse, mitte filmi id.
        /// </summary>
        public int MuudaFilmiOlekSaadavaks(int laenutus_id)
        {
            // The subquery maps the loan id to its film. An unknown loan id changes no row and
            // returns 0.
            return Muuda("UPDATE Film SET olek = 'saadaval' WHERE film_id IN (SELECT film_id FROM Laenutus WHERE laenutus_id = @laenutus_id)",
                new SqlParameter("@laenutus_id", laenutus_id));
        }
    }

    public class StatAdapter : Adapter
    {
        /// <summary>
        /// Filmid laenutuste arvuga, enim laenutatud eespool.
        /// </summary>
        public DataTable HangiTopLaenutused()
        {
            // Counts every loan, returned or not. Only films with at least one loan appear,
            // because the join starts from Laenutus. Grouping by film_id keeps two films with the
            // same name apart, and ties in the count are ordered by name.
            return Tabel("SELECT F.nimi, COUNT(L.laenutus_id) AS laenutusi FROM Laenutus L JOIN Film F ON F.film_id = L.film_id " +
                "GROUP BY F.film_id, F.nimi ORDER BY laenutusi DESC, F.nimi");
        }

        /// <summary>
        /// Tähtaja ületanud tagastamata laenutused koos kliendi e-mailiga.
        /// </summary>
        public DataTable HangiHapudLaenutused()
        {
            // The longest overdue loans come first.
            return Tabel("SELECT L.laenutus_id, K.eesnimi, K.perenimi, K.email, F.nimi, L.tagastus FROM Laenutus L " +
                "JOIN Klient K ON K.id = L.klient_id JOIN Film F ON F.film_id = L.film_id " +
                "WHERE L.tagastatud IS NULL AND L.tagastus < GETDATE() ORDER BY L.tagastus");
        }

        public DataTable KontrolliLaenutust(int klient_id)
        {
            // One row per open loan, with klient_id renamed to id.
            return Tabel("SELECT klient_id AS id, laenutus_id FROM Laenutus WHERE klient_id = @klient_id AND tagastatud IS NULL",
                new SqlParameter("@klient_id", klient_id));
        }

        public object KontrolliMaxLaenutusi(int klient_id)
        {
            // COUNT(*) gives 0, not NULL, when the client has no open loans, so a number always
            // comes back.
            return Skalaar("SELECT COUNT(*) FROM Laenutus WHERE klient_id = @klient_id AND tagastatud IS NULL",
                new SqlParameter("@klient_id", klient_id));
        }

        /// <summary>
        /// Filmid nime, žanri ja aasta järgi, kõik tekstina; tühi tekst sobib kõigile.
        /// </summary>
        public DataTable OtsiFilmi(string nimi, string zanr, string aasta)
        {
            // COALESCE lets a film with a NULL genre still match when the genre text is empty. The
            // year is cast to text, so '196' matches 1969. All three filters are substring tests
            // joined with AND.
            return Tabel("SELECT film_id, nimi, zanr, aasta, olek FROM Film WHERE nimi LIKE @nimi AND COALESCE(zanr, '') LIKE @zanr " +
                "AND CAST(aasta AS NVARCHAR(10)) LIKE @aasta ORDER BY film_id",
                new SqlParameter("@nimi", "%" + nimi + "%"), new SqlParameter("@zanr", "%" + zanr + "%"),
                new SqlParameter("@aasta", "%" + aasta + "%"));
        }
    }

    /// <summary>
    /// Window1 ainult loob selle.
    /// </summary>
    public class TableAdapterManager
    {
    }
}
