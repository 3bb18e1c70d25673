/*
 * Adds to the customer-questions form its shared static state, a QR drawing routine, the
 * guide-opening helpers and small carrier types. The QR code is painted from a fixed table of
 * module rows onto any Graphics area, and the guide address is opened through the shell, with
 * failures reported in a message box. The nested classes carry a marketplace or store choice into
 * list controls, where ToString supplies the shown text, and carry the outcome of a question
 * fetch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>
        /// Static, so every open instance of the form shares the same set; entries are compared
        /// ignoring case.
        /// </summary>
        private static readonly HashSet<string> _yoldakiCevaplar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Cevaplandı sanılan ama sonucu doğrulanamayan sorular.
        private static readonly Dictionary<string, DateTime> _sonucuBilinmeyenler =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One client serves the requests of every form instance, with a 90-second limit per
        /// request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        // Izgarada gösterilmeyen iç sütunlar (_ ile başlayanlar).
        private static readonly string[] GizliSutunlar =
        {
            "_magazaId", "_soruId", "_saat", "_arama", "_urunKodu", "_webUrl",
            "_soruTam", "_resimUrl", "_pazaryeri", "_siparis", "_mobil",
            "_neden", "_sonDeneme", "_sonHata", "_deneme", "_grup", "_tarihBilinmiyor", "_olusmaHam", "_sonCevapHam",
            "_durumHam", "_gorulme", "_acikDogrulandi", "_ipucu", "_nedenKod"
        };

        // Mobil kılavuz adresinin QR modül dizisi ('1' = siyah modül).
        private static readonly string[] MobilKarekodSatirlari =
        {
            "1111111010110000110111110010101111111",
            "1000001011101101011101011000101000001",
            "1011101010000011000101010111101011101",
            "1011101001011000111001010101101011101",
            "1011101010011001101101100110101011101",
            "1000001000100001100000110110001000001",
            "1111111010101010101010101010101111111",
            "0000000001100100111110110111100000000",
            "1001111110010011000101110010110010111",
            "1011010111011100111000001011000111110",
            "0110101000000101100111110101011011001",
            "0011000111001000110110111010111000111",
            "0011111010110101000000011001101000001",
            "0000010110110011101001011011100011000",
            "0010001111011101101100000111001011111",
            "0001100100110010000011100001011101111",
            "1111101100011100011001101101101100110",
            "1111000000100110010001110101000101000",
            "0001111011011010110100001101000100101",
            "0101110010101101101110110110001001001",
            "1110111100101100110110011011111111000",
            "1011100100000011011100010111000010100",
            "0111111010001011100001010101010101001",
            "1101010011111000101000000011010111100",
            "0000111010100100010111101000101100000",
            "1001010010000010001100101111100110000",
            "1111011110111001000000101111101000011",
            "1000100101100010100100100001111101101",
            "1010101110011001000110101111111111111",
            "0000000011100011010111100000100010100",
            "1111111010000111011100010010101010011",
            "1000001011001110000001011110100010010",
            "1011101011001011101011001011111110001",
            "1011101011010110000010110111111001001",
            "1011101001000000010001110101100010101",
            "1000001001000101011000011001011011111",
            "1111111011001100100110101000101101001"
        };

        /// <summary>
        /// Three shades of one orange; the middle one equals the save button colour in the
        /// templates window.
        /// </summary>
        private static readonly Color MobilTuruncuAcik = Color.FromArgb(255, 148, 64);
        private static readonly Color MobilTuruncu = Color.FromArgb(240, 100, 20);
        private static readonly Color MobilTuruncuKoyu = Color.FromArgb(217, 58, 10);

        #region QR ÇİZİMİ

        // QR, modül dizisinden verilen alanın ortasına çizilir.
        private static void MobilKarekoduCiz(Graphics g, Rectangle alan)
        {
            // With the table's 37 rows plus a 3-cell quiet zone on each side there are 43 cells.
            // An area of 200×180 gives n 180, cells of 180/43 = 4 pixels, a 172-pixel code, and
            // offsets of 14 and 4 that center the leftover space. Cells never go below one pixel.
            int n = Math.Min(alan.Width, alan.Height);
            if (n <= 0) return;

            int boyut = MobilKarekodSatirlari.Length;
            int sessizlik = 3;
            int hucre = Math.Max(1, n / (boyut + sessizlik * 2));
            int karekodBoyu = hucre * (boyut + sessizlik * 2);
            int x0 = alan.X + (alan.Width - karekodBoyu) / 2;
            int y0 = alan.Y + (alan.Height - karekodBoyu) / 2;

            // Piksel piksel net durmalı; yumuşatma modülleri bulanıklaştırıp
            // telefonun okuyamamasına neden olur.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            // Sessizlik alanını önce beyaza boya — tahta siyahsa QR okunmaz.
            using (var beyaz = new SolidBrush(Color.White))
                g.FillRectangle(beyaz, x0, y0, karekodBoyu, karekodBoyu);

            using (var siyah = new SolidBrush(Color.Black))
            {
                for (int r = 0; r < boyut; r++)
                {
                    string satir = MobilKarekodSatirlari[r];
                    // Each '1' fills one cell, shifted by the quiet zone so the border stays
                    // white; '0' cells keep the white background painted above.
                    for (int c = 0; c < satir.Length; c++)
                        if (satir[c] == '1')
                            g.FillRectangle(siyah, x0 + (c + sessizlik) * hucre, y0 + (r + sessizlik) * hucre, hucre, hucre);
                }
            }
        }

        #endregion

        #region MOBİL UYGULAMA KILAVUZU

        private static void MobilAdresiAc(string adres)
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler instead of
                // starting it as a program file.
                Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
            }
            catch (Exception ayrinti)
            {
                // The address is shown on failure so the user can open it by hand.
                MessageBox.Show("Adres açılamadı: " + ayrinti.Message + Environment.NewLine + adres,
                    "NormeRex Mobil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void MobilKilavuzunuAc()
        {
            MobilAdresiAc(MobilKilavuzAdresi);
        }
        #endregion

        #region PAZARYERİ SEÇENEĞİ

        /// <summary>
        /// Pairs a marketplace key with its display name and question source; ToString lets a
        /// ComboBox or ListBox show Ad without a DisplayMember.
        /// </summary>
        private sealed class PazaryeriSecenegi
        {
            public string Anahtar;               // pazaryeri anahtarı
            public string Ad;                    // açılır listede gösterilen ad
            public IPazaryeriSoruKaynagi Kaynak;
            public override string ToString() { return Ad; }
        }

        /// <summary>
        /// Identifies a store by marketplace and id for the store list, with ToString supplying the
        /// shown label.
        /// </summary>
        private sealed class MagazaSecenegi
        {
            public string Pazaryeri;
            public string MagazaId;
            public string Gorunen;               // listede gösterilen etiket
            public TrendyolMagazaItem Ty;        // yalnız Trendyol için dolu
            public override string ToString() { return Gorunen; }
        }

        #endregion

        #region ÇEKİM SONUCU

        /// <summary>
        /// Sorular starts as an empty list, so it is not null unless a caller replaces it.
        /// </summary>
        private sealed class CekimSonucu
        {
            public string Hata;
            public bool Yarim;                   // çekim yarım kaldı mı
            public List<TrendyolSorularDb.SoruSatiri> Sorular = new List<TrendyolSorularDb.SoruSatiri>();
        }

        #endregion

    }

}
