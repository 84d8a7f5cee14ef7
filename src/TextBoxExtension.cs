using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace LMDB
{
    /// <summary>
    /// Sisestusväljade kontrollid enne kliendi või filmi lisamist ja muutmist ning laenutust.
    /// Vale sisendi korral näidatakse kasutajale teadet.
    /// </summary>
    public static class TextBoxExtension
    {
        /// <summary>
        /// Nimi ei tohi olla tühi ja võib sisaldada ainult tähti, tühikuid ja sidekriipse.
        /// </summary>
        public static bool NimiIsValid(this TextBox box)
        {
            if (!string.IsNullOrWhiteSpace(box.Text) && Regex.IsMatch(box.Text, @"^[\p{L} -]+$"))
                return true;
            MessageBox.Show("Nimi on tühi või sisaldab erimärke!", "Viga");
            return false;
        }

        /// <summary>
        /// E-mail peab olema kujul nimi@domeen.tld.
        /// </summary>
        public static bool emailIsValid(this TextBox box)
        {
            if (Regex.IsMatch(box.Text, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return true;
            MessageBox.Show("E-mail ei ole õiges formaadis!", "Viga");
            return false;
        }

        public static bool FilmIsValid(this TextBox box)
        {
            if (!string.IsNullOrWhiteSpace(box.Text))
                return true;
            MessageBox.Show("Filmi nimi on tühi!", "Viga");
            return false;
        }

        /// <summary>
        /// Aasta peab olema täisarv 1888-st kuni käesoleva aastani.
        /// </summary>
        public static bool aastaIsValid(this TextBox box)
        {
            int aasta;
            if (int.TryParse(box.Text, out aasta) && aasta >= 1888 && aasta <= DateTime.Now.Year)
                return true;
            MessageBox.Show("Aasta peab olema täisarv 1888 kuni " + DateTime.Now.Year + "!", "Viga");
            return false;
        }

        /// <summary>
        /// Tagastuse kuupäev peab olema valitud ja olema kuupäev praeguses kultuuris; teate näitab kutsuja.
        /// </summary>
        public static bool LaenutusIsValid(string tagastus)
        {
            DateTime kuupaev;
            return !string.IsNullOrEmpty(tagastus) && DateTime.TryParse(tagastus, out kuupaev);
        }
    }
}
