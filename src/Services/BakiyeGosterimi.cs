/*
 * Shows a balance as text on WinForms controls, formatted in Turkish culture between a prefix and
 * a suffix. Controls registered through Kaydet sit in a shared list guarded by _kilit, so Guncelle
 * can push one balance string to all of them at once. The async readers fetch data from
 * MerkeziVektorDeposu, show a placeholder while waiting, and show a failure text if anything
 * throws. Every write goes through Yaz, which moves the work to the UI thread when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class BakiyeGosterimi
    {
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Registered displays; every read or change of this list happens inside a lock on _kilit.
        /// </summary>
        private static readonly List<Gosterge> _gostergeler = new List<Gosterge>();
        private static readonly object _kilit = new object();

        public static void Kaydet(Control hedef, string onEk = "Bakiye: ", int ondalik = 2, string sonEk = "")
        {
            if (hedef == null)
                return;

            lock (_kilit)
            {
                // Drops entries whose control is null or disposed, plus any earlier entry for the
                // same control, so each control has at most one entry and registering again
                // replaces its settings.
                _gostergeler.RemoveAll(x => x.Hedef == null || x.Hedef.IsDisposed || ReferenceEquals(x.Hedef, hedef));
                _gostergeler.Add(new Gosterge
                {
                    Hedef = hedef,
                    OnEk = onEk ?? "",
                    Ondalik = ondalik,
                    SonEk = sonEk ?? ""
                });
            }
        }

        public static void Guncelle(string bakiyeMetni)
        {
            // Blank input is ignored, so the displays keep the last value they showed.
            if (string.IsNullOrWhiteSpace(bakiyeMetni))
                return;

            Gosterge[] kopya;
            // The list is copied under the lock and written outside it, so the UI marshalling in
            // Yaz never runs while the lock is held.
            lock (_kilit)
            {
                _gostergeler.RemoveAll(x => x.Hedef == null || x.Hedef.IsDisposed);
                kopya = _gostergeler.ToArray();
            }

            foreach (var g in kopya)
                YazHamMetin(g.Hedef, bakiyeMetni, g.OnEk, g.Ondalik, g.SonEk);
        }

        public static async Task OkuVeYazAsync(Control hedef, string onEk = "Bakiye: ", int ondalik = 2, string sonEk = "")
        {
            if (hedef == null)
                return;

            try
            {
                Yaz(hedef, onEk + "okunuyor...");
                decimal bakiye = await MerkeziVektorDeposu.BakiyeAlAsync(CancellationToken.None);
                Yaz(hedef, onEk + Bicimle(bakiye, ondalik) + (sonEk ?? ""));
            }
            catch (Exception)
            {
                Yaz(hedef, onEk + "okunamadi");
            }
        }

        public static async Task OkuVeYazUrunFiyatliAsync(
            Control hedef,
            string onEk,
            int ondalik,
            string islemKodu,
            string varsayilanSonEk)
        {
            if (hedef == null)
                return;

            try
            {
                Yaz(hedef, onEk + "okunuyor...");
                var cevap = await MerkeziVektorDeposu.BakiyeVeFiyatlarAlAsync(CancellationToken.None);

                decimal bakiye = 0;
                // Reads bakiye_tl with the invariant culture; if it is missing or does not parse,
                // TryParse leaves bakiye at 0, and the display shows 0,00 TL.
                if (cevap?["bakiye_tl"] != null)
                    decimal.TryParse((cevap["bakiye_tl"] as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out bakiye);

                string sonEk = UrunBasinaSonEk(cevap, islemKodu, varsayilanSonEk);
                // Registers the control with the computed suffix, so later Guncelle pushes keep
                // the per-item price text.
                Kaydet(hedef, onEk, ondalik, sonEk);
                Yaz(hedef, onEk + Bicimle(bakiye, ondalik) + sonEk);
            }
            catch (Exception)
            {
                // On failure the control is still registered, but with the default suffix.
                Kaydet(hedef, onEk, ondalik, varsayilanSonEk ?? "");
                Yaz(hedef, onEk + "okunamadi");
            }
        }

        private static string UrunBasinaSonEk(JObject bakiyeCevabi, string islemKodu, string varsayilan)
        {
            try
            {
                // Text supplied by the server for this operation code takes precedence over the
                // numeric price.
                JToken sunucuMetin = bakiyeCevabi?["fiyat_metinleri"]?[islemKodu ?? ""];
                if (sunucuMetin != null && sunucuMetin.Type == JTokenType.String)
                {
                    string metin = sunucuMetin.ToString().Trim();
                    if (!string.IsNullOrEmpty(metin))
                        return "  |  Ürün başına: " + metin;
                }

                JToken fiyat = bakiyeCevabi?["fiyatlar"]?[islemKodu ?? ""];
                if (fiyat == null || fiyat.Type == JTokenType.Null)
                    return varsayilan ?? "";

                // The price is in TL and is shown in kuruş. For example, 0.05 becomes 5, which
                // prints as "5 kuruş", while 0.015 becomes 1.5, which prints as "1,5 kuruş" in
                // Turkish format.
                decimal tl = fiyat.ToObject<decimal>();
                if (tl <= 0)
                    return "  |  Ürün başına: ücretsiz";

                decimal kurus = tl * 100m;
                string goster = kurus == Math.Truncate(kurus)
                    ? ((long)kurus).ToString(Tr)
                    : kurus.ToString("0.###", Tr);

                return "  |  Ürün başına: " + goster + " kuruş";
            }
            catch
            {
                // Any conversion error falls back to the default suffix.
                return varsayilan ?? "";
            }
        }

        /// <summary>
        /// Returns the suffix stored for this exact control instance without pruning dead entries.
        /// </summary>
        public static string SonEkGetir(Control hedef, string varsayilan)
        {
            if (hedef == null)
                return varsayilan ?? "";

            lock (_kilit)
            {
                foreach (var g in _gostergeler)
                {
                    if (ReferenceEquals(g.Hedef, hedef))
                        return g.SonEk ?? "";
                }
            }

            return varsayilan ?? "";
        }

        public static void YazHamMetin(Control hedef, string bakiyeMetni, string onEk = "Bakiye: ", int ondalik = 2, string sonEk = "")
        {
            if (hedef == null)
                return;

            // Numeric text is parsed with the invariant culture, so "1234.5" with two decimals
            // shows as "1.234,50 TL"; non-numeric text is shown as given.
            if (decimal.TryParse((bakiyeMetni ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sayi))
                Yaz(hedef, onEk + Bicimle(sayi, ondalik) + (sonEk ?? ""));
            else
                Yaz(hedef, onEk + (bakiyeMetni ?? "") + (sonEk ?? ""));
        }

        private static string Bicimle(decimal bakiye, int ondalik)
        {
            // The digit count is clamped to the range 0 to 6.
            if (ondalik < 0) ondalik = 0;
            if (ondalik > 6) ondalik = 6;
            return bakiye.ToString("N" + ondalik, Tr) + " TL";
        }

        private static void Yaz(Control hedef, string metin)
        {
            if (hedef == null || hedef.IsDisposed)
                return;

            // Disposal is checked again inside the delegate, because with BeginInvoke it may run
            // later, after the form has closed.
            Action yaz = () =>
            {
                if (!hedef.IsDisposed)
                    hedef.Text = metin;
            };

            // Exceptions here, such as BeginInvoke failing on a control without a handle, are
            // swallowed.
            try
            {
                if (hedef.InvokeRequired)
                    hedef.BeginInvoke(yaz);
                else
                    yaz();
            }
            catch
            { /* form kapanıyorsa sessizce geç */ }
        }

        private sealed class Gosterge
        {
            public Control Hedef;
            public string OnEk;
            public int Ondalik;
            public string SonEk;
        }
    }
}
