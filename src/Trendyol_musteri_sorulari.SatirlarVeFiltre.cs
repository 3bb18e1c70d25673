/*
 * Loads question rows into the shared `_tablo`, binds a filtered and sorted view of it to the
 * grid, and keeps the answer panel and status line in step with the selected row. Trendyol rows
 * come from a SQLite reader through SatirEkle, and other marketplaces' list records come through
 * DigerSatirEkle. FiltreUygula builds a new DataView over `_tablo`, binds it to `dgv` and writes
 * the count text. NedenleriTazeleAsync builds a reason context in the background and writes reason
 * codes into the same table, then restores the selection, colours and text. The
 * `_nedenTazeleniyor` and `_calisiyor` flags keep a refresh from starting while another refresh or
 * a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_musteri_sorulari : Form
    {
        //Mağaza sahibine neden yazısı arka planda kurulan bağlam ve imzaya göre tabloya işlenir;
        //imza değişmemişse tabloya ve seçili kayda dokunulmaz.
        private async Task NedenleriTazeleAsync(bool zorla)
        {
            // The busy flag is set before the first await, so a second call made while one is
            // pending returns here and does nothing.
            if (IsDisposed || _tablo == null || _nedenTazeleniyor || _calisiyor) return;
            _nedenTazeleniyor = true;
            try
            {
                // The table, store keys, flag and data time are captured on the UI thread first,
                // so the background step works from one fixed snapshot.
                DataTable tablo = _tablo;
                var magazalar = MagazaAnahtarlari(tablo);
                bool sinifsiz = _tySinifsiz;
                DateTime? veriZamani = _veriZamani;
                SahibineNedeni.Baglam baglam = null;
                string imza = null;
                // BaglamKur and BaglamImzasi run on a thread-pool thread and hand their results
                // back through the captured locals.
                await Task.Run(() =>
                {
                    baglam = BaglamKur(sinifsiz, veriZamani);
                    imza = BaglamImzasi(baglam, magazalar);
                });
                // After the await the state may have changed, so the result is dropped if the form
                // was disposed, no context was built, `_tablo` was replaced by another table, or
                // `_calisiyor` became true.
                if (IsDisposed || baglam == null || !ReferenceEquals(tablo, _tablo) || _calisiyor) return;
                // The context is kept even when the signature is unchanged and the method returns
                // on the next line.
                _sonBaglam = baglam;

                // Without `zorla`, a signature equal to the last written one leaves the table and
                // the selection untouched.
                if (!zorla && imza == _sonNedenImzasi) return;

                // The selected DataRow itself is remembered, not its grid index, because writing
                // reasons can reorder or refilter the view.
                System.Data.DataRow secili = (dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as System.Data.DataRowView : null)?.Row;
                // Only with status filter index 5 (waiting rows not yet sent, see FiltreUygula) is
                // the selected row passed to NedenleriUygula; otherwise null is passed.
                System.Data.DataRow sonYuzenKodu = cmbDurum.SelectedIndex == 5 ? secili : null;
                int sutun = dgv.CurrentCell != null ? dgv.CurrentCell.ColumnIndex : -1;
                _nedenYaziliyor = true;
                bool sonucIslendi;
                try
                {
                    sonucIslendi = NedenleriUygula(tablo, baglam, sonYuzenKodu);
                    SecimiGeriKoy(secili, sutun);
                }
                finally
                {
                    // Cleared in finally, so `_nedenYaziliyor` is true only while the writes and
                    // the selection restore run, even if one of them throws.
                    _nedenYaziliyor = false;
                }
                SatirlariRenklendir();
                // If the restore could not keep the same row current, the answer panel is redrawn
                // for whatever row is current now.
                if ((dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as System.Data.DataRowView : null)?.Row != secili)
                    SeciliSoruyuGoster();
                // When NedenleriUygula returns true, the stored signature is cleared, so the next
                // call writes again even without `zorla`. Otherwise a later identical signature is
                // skipped.
                _sonNedenImzasi = sonucIslendi ? null : imza;
                ListeYazisiniTazele();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. A failure of the logger itself is swallowed
                // too.
                try { GelistiriciGunlugu.Yaz("[EKRAN] Mağaza sahibine nedenleri tazelenemedi: " + ex.Message); } catch { }
            }
            finally
            {
                // Clearing the flag in finally keeps one failed refresh from blocking all later
                // ones.
                _nedenTazeleniyor = false;
            }
        }

        //Önceki seçili satır yeni görünümde aranır ve aynı sütunla (görünmüyorsa ilk görünen
        //sütunla) yeniden seçilir.
        private void SecimiGeriKoy(System.Data.DataRow secili, int sutun)
        {
            if (secili == null) return;
            try
            {
                DataRowView aktif = dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as DataRowView : null;
                // Nothing is done when the grid already points at the remembered row.
                if (aktif != null && ReferenceEquals(aktif.Row, secili)) return;
                DataView g = dgv.DataSource as DataView;
                if (g == null) return;
                int i = -1;
                // The search compares by reference in the bound view. Since `dgv` is bound to this
                // view, view position k is grid row k, and the bounds check below guards that
                // mapping.
                for (int k = 0; k < g.Count; k++)
                    if (ReferenceEquals(g[k].Row, secili)) { i = k; break; }
                if (i < 0 || i >= dgv.Rows.Count) return;
                // A column that is out of range or hidden falls back to the first visible column.
                // If no column is visible, the selection is left alone.
                if (sutun < 0 || sutun >= dgv.Columns.Count || !dgv.Columns[sutun].Visible)
                {
                    DataGridViewColumn ilk = dgv.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
                    if (ilk == null) return;
                    sutun = ilk.Index;
                }
                // Setting CurrentCell moves the selection. Any exception from the grid is
                // swallowed and leaves the selection as it was.
                dgv.CurrentCell = dgv.Rows[i].Cells[sutun];
            }
            catch { }
        }

        //Cevap bekleyen satırlar neden koduna göre telefonda, sırada ve gitmeyecek diye sayılır.
        private string ListeYazisi(DataView gorunum)
        {
            // Shows the view count against the whole table, e.g. 12 visible rows of 40 give "12
            // soru listeleniyor (40 kayıt).".
            string dugme = gorunum.Count + " soru listeleniyor (" + (_tablo == null ? 0 : _tablo.Rows.Count) + " kayıt).";
            int telefonda = 0, sirada = 0, gitmeyecek = 0, sayacAnahtarsiz = 0;
            try
            {
                foreach (DataRowView v in gorunum)
                {
                    string vDurum = v["Durum"] as string;
                    // Only rows in "Cevap bekliyor" or "SAHİBİNDE" are counted. Rows in any other
                    // status add nothing to the three totals.
                    if (vDurum != "Cevap bekliyor" && vDurum != "SAHİBİNDE") continue;
                    // Each reason code falls into one bucket. Null or unlisted codes count
                    // nowhere, and "anahtar_yok" counts both in gitmeyecek and in its own keyless
                    // subtotal.
                    switch (v["_nedenKod"] as string)
                    {
                        case "gonderildi": telefonda++; break;
                        case "anahtar_yok": gitmeyecek++; sayacAnahtarsiz++; break;
                        case "sure_yakin":
                        case "ty_sinifsiz":
                        case "telefona_kapali":
                        case "suresi_doldu":
                        case "pencere_disi":
                        case "kapali":
                        case "ana_dugme":
                        case "eski":
                        case "kapandi": gitmeyecek++; break;
                        case "son_deneme":
                        case "sirada_eski":
                        case "sunucu_eski":
                        case "liste_okunamadi":
                        case "sirada":
                        case "sirada_birikim":
                        case "tarih_okunuyor":
                        case "dogrulama_bekliyor":
                        case "merkez_anahtarsiz": sirada++; break;
                        default: break;
                    }
                }
            }
            catch { }
            // For example 3 sent, 2 queued and 1 keyless give " · telefonda 3, sırada 2,
            // gitmeyecek 1 (1 anahtarsız)". When all three totals are zero, no suffix is added.
            if (telefonda + sirada + gitmeyecek > 0)
                dugme += " · telefonda " + telefonda + ", sırada " + sirada + ", gitmeyecek " + gitmeyecek + (sayacAnahtarsiz > 0 ? " (" + sayacAnahtarsiz + " anahtarsız)" : "");
            return dugme;
        }

        //Liste yazısı yalnız ekranda hâlâ son yazılan liste yazısı duruyorsa tazelenir.
        private void ListeYazisiniTazele()
        {
            if (lblDurum == null || lblDurum.IsDisposed) return;
            DataView g = dgv.DataSource as DataView;
            // If the label now shows some other message, or no list text was written yet, the
            // label is left as it is so that message is not overwritten.
            if (g == null || _sonListeYazisi == null || lblDurum.Text != _sonListeYazisi) return;
            _sonListeYazisi = ListeYazisi(g);
            lblDurum.Text = _sonListeYazisi;
        }

        //PazaryeriSorularDb.ListeSatiri kaydını DataRow'a birebir eşler.
        private static void DigerSatirEkle(DataTable _tablo, PazaryeriSorularDb.ListeSatiri x)
        {
            // A null record or a record without a question adds no row.
            if (x == null || x.Soru == null) return;
            PazaryeriSorusu s = x.Soru;
            // The column shows the source's display name when the registry knows the key, and the
            // raw key otherwise.
            IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(s.Pazaryeri);
            // Only the "BEKLIYOR" status counts as waiting. Elapsed hours are measured from local
            // now, e.g. a question created 30 hours ago gives 30.0.
            bool bekliyor = x.Durum == "BEKLIYOR";
            bool tarih = s.OlusmaTarihi.HasValue;
            double saat = tarih ? (DateTime.Now - s.OlusmaTarihi.Value).TotalHours : 0;
            DataRow r = _tablo.NewRow();
            r["Pazaryeri"] = kaynak != null ? kaynak.GorunenAd : s.Pazaryeri;
            r["Mağaza"] = s.MagazaAdi;
            r["Tarih"] = tarih ? s.OlusmaTarihi.Value.ToString("dd.MM.yyyy HH:mm") : "";
            // Waiting time is shown only for waiting rows with a known date.
            r["Bekleme"] = bekliyor && tarih ? BeklemeYaz(saat) : "";
            r["Müşteri"] = s.Musteri;
            r["Ürün"] = s.UrunAdi;
            // Order-related questions get a "[Sipariş] " prefix and are flattened to one line for
            // the grid. The full text goes to `_soruTam`.
            r["Soru"] = (s.SiparisleIlgili ? "[Sipariş] " : "") + TekSatir(s.SoruMetni);
            r["Durum"] = DurumEtiketi(x.Durum);
            // The answer column is left empty for these rows, so SeciliSoruyuGoster shows an empty
            // answer box for them.
            r["Cevabımız"] = "";
            r["Sahibine"] = DamgaYaz(x.MobilGonderim);
            // The trimmed, lower-case key is what FiltreUygula compares against the marketplace
            // and store selections.
            r["_pazaryeri"] = (s.Pazaryeri ?? "").Trim().ToLowerInvariant();
            r["_magazaId"] = s.MagazaId;
            r["_soruId"] = s.SoruId;
            r["_urunKodu"] = s.UrunKodu;
            r["_webUrl"] = s.WebUrl;
            r["_soruTam"] = s.SoruMetni;
            r["_resimUrl"] = s.ResimUrl;
            // Non-waiting rows get 0 hours, so under the `_saat DESC` sort waiting rows with the
            // longest wait come first.
            r["_saat"] = bekliyor ? saat : 0;
            // Lower-cased question, product and customer text is joined for the LIKE search in
            // FiltreUygula.
            r["_arama"] = (s.SoruMetni + " " + s.UrunAdi + " " + s.Musteri).ToLowerInvariant();
            r["_siparis"] = s.SiparisleIlgili;
            r["_mobil"] = x.MobilGonderim;
            // Missing optional values are stored as DBNull so the columns stay nullable.
            r["_neden"] = (object)x.MobilNeden ?? DBNull.Value;
            r["_sonDeneme"] = (object)x.MobilSonDeneme ?? DBNull.Value;
            r["_sonHata"] = (object)x.MobilSonHata ?? DBNull.Value;
            r["_deneme"] = x.MobilDeneme;
            r["_grup"] = (object)x.MobilGrup ?? DBNull.Value;
            r["_tarihBilinmiyor"] = x.TarihBilinmiyor;
            r["_olusmaHam"] = (object)TarihHam(s.OlusmaTarihi) ?? DBNull.Value;
            // The list record's last answer date is used first, then the question's own date.
            r["_sonCevapHam"] = (object)TarihHam(x.SonCevapTarihi ?? s.SonCevapTarihi) ?? DBNull.Value;
            r["_durumHam"] = (object)x.Durum ?? DBNull.Value;
            r["_gorulme"] = (object)x.SonGoruldu ?? DBNull.Value;
            _tablo.Rows.Add(r);
        }

        //Okuyucudaki sütun adları önce toplanır; eski şemada olmayan sütunlar okunmadan atlanır.
        private static HashSet<string> SutunAdlari(SQLiteDataReader rdr)
        {
            // Names are compared without regard to case. If reading fails part way, the names
            // collected so far are returned.
            HashSet<string> sutunlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (int i = 0; i < rdr.FieldCount; i++) sutunlar.Add(rdr.GetName(i));
            }
            catch { }
            return sutunlar;
        }

        private static string SutunMetni(SQLiteDataReader rdr, HashSet<string> sutunlar, string ad)
        {
            // Null is returned when the column is absent from this schema, holds null or DBNull,
            // is only whitespace, or cannot be read.
            if (sutunlar == null || !sutunlar.Contains(ad)) return null;
            try
            {
                object ham = rdr[ad];
                if (ham == null || ham == DBNull.Value) return null;
                string s = ham.ToString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch { return null; }
        }

        private static void SatirEkle(DataTable _tablo, SQLiteDataReader rdr, HashSet<string> sutunlar)
        {
            // The core columns are read directly without the SutunAdlari check, so every schema
            // read here is expected to have them.
            string durum = (rdr["durum"] == null ? "" : rdr["durum"].ToString());
            DateTime olusma;
            // The date is parsed with the current culture. If it does not parse, Tarih and Bekleme
            // stay empty and `_saat` is 0.
            bool olusmaVar = DateTime.TryParse(rdr["olusma_tarihi"] == null ? null : rdr["olusma_tarihi"].ToString(), out olusma);
            double saat = olusmaVar ? (DateTime.Now - olusma).TotalHours : 0;
            bool bekliyor = string.Equals(durum, "WAITING_FOR_ANSWER", StringComparison.OrdinalIgnoreCase);
            string mobil = null;
            // This read is wrapped in try, so if it fails `mobil` stays null.
            try { mobil = rdr["mobil_gonderim"] == null ? null : rdr["mobil_gonderim"].ToString(); } catch { }

            DataRow r = _tablo.NewRow();
            r["Pazaryeri"] = "Trendyol";
            r["_pazaryeri"] = TY;
            r["Sahibine"] = DamgaYaz(mobil);
            r["_mobil"] = mobil;
            r["_siparis"] = false;
            r["Mağaza"] = rdr["magaza_adi"] == null ? "" : rdr["magaza_adi"].ToString();
            r["Tarih"] = olusmaVar ? olusma.ToString("dd.MM.yyyy HH:mm") : "";
            r["Bekleme"] = bekliyor && olusmaVar ? BeklemeYaz(saat) : "";
            r["Müşteri"] = rdr["musteri"] == null ? "" : rdr["musteri"].ToString();
            r["Ürün"] = rdr["urun_adi"] == null ? "" : rdr["urun_adi"].ToString();
            r["Soru"] = TekSatir(rdr["soru_metni"] == null ? "" : rdr["soru_metni"].ToString());
            r["Durum"] = DurumEtiketi(durum);
            r["Cevabımız"] = TekSatir(rdr["cevap_metni"] == null ? "" : rdr["cevap_metni"].ToString());
            r["_magazaId"] = rdr["magaza_id"] == null ? "" : rdr["magaza_id"].ToString();
            // The id is converted to Int64 and written with the invariant culture, so its text has
            // no culture-specific formatting.
            r["_soruId"] = Convert.ToInt64(rdr["soru_id"]).ToString(CultureInfo.InvariantCulture);
            r["_urunKodu"] = rdr["urun_kodu"] == null ? "" : rdr["urun_kodu"].ToString();
            r["_webUrl"] = rdr["web_url"] == null ? "" : rdr["web_url"].ToString();
            r["_soruTam"] = rdr["soru_metni"] == null ? "" : rdr["soru_metni"].ToString();
            r["_resimUrl"] = rdr["resim_url"] == null ? "" : rdr["resim_url"].ToString();
            r["_saat"] = bekliyor ? saat : 0;
            r["_arama"] = ((rdr["soru_metni"] == null ? "" : rdr["soru_metni"].ToString()) + " " +
                           (rdr["urun_adi"] == null ? "" : rdr["urun_adi"].ToString()) + " " +
                           (rdr["musteri"] == null ? "" : rdr["musteri"].ToString())).ToLowerInvariant();
            r["_neden"] = (object)SutunMetni(rdr, sutunlar, "mobil_neden") ?? DBNull.Value;
            r["_sonDeneme"] = (object)SutunMetni(rdr, sutunlar, "mobil_son_deneme") ?? DBNull.Value;
            r["_sonHata"] = (object)SutunMetni(rdr, sutunlar, "mobil_son_hata") ?? DBNull.Value;
            int deneme;
            // A missing or non-numeric attempt count becomes 0.
            r["_deneme"] = int.TryParse(SutunMetni(rdr, sutunlar, "mobil_deneme"), NumberStyles.Integer, CultureInfo.InvariantCulture, out deneme) ? deneme : 0;
            r["_grup"] = (object)SutunMetni(rdr, sutunlar, "mobil_grup") ?? DBNull.Value;
            r["_tarihBilinmiyor"] = 0;
            // The raw date is written as "yyyy-MM-dd HH:mm:ss", so the text sort on `_olusmaHam`
            // in FiltreUygula follows time order.
            r["_olusmaHam"] = olusmaVar ? (object)olusma.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DBNull.Value;
            r["_sonCevapHam"] = DBNull.Value;
            // The untranslated status is kept next to the display label written to Durum.
            r["_durumHam"] = durum;
            r["_gorulme"] = (object)SutunMetni(rdr, sutunlar, "son_goruldu") ?? DBNull.Value;
            r["_acikDogrulandi"] = (object)SutunMetni(rdr, sutunlar, "acik_dogrulandi") ?? DBNull.Value;
            _tablo.Rows.Add(r);
        }

        //Tek satıra indir
        private static string TekSatir(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // CR and LF are each replaced by a space, so "a\r\nb" becomes "a  b" with two spaces
            // before trimming.
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string BeklemeYaz(double saat)
        {
            // Under an hour the result is whole minutes with at least 1, so 0.01 hours gives "1
            // dk" and 0.5 hours gives "30 dk".
            if (saat < 1) return Math.Max(1, (int)(saat * 60)) + " dk";
            // From 1 up to 48 hours the result is truncated hours, e.g. 47.9 gives "47 saat". From
            // 48 hours on it is whole days, e.g. 50 hours gives "2 gün".
            if (saat < 48) return ((int)saat) + " saat";
            return ((int)(saat / 24)) + " gün";
        }

        private static string DurumEtiketi(string durum)
        {
            // The match ignores case. Trendyol's WAITING_FOR_ANSWER and the list status BEKLIYOR
            // give the same label, so one filter covers both sources. Unknown values, null
            // included, are returned unchanged.
            switch ((durum ?? "").ToUpperInvariant())
            {
                case "WAITING_FOR_ANSWER": return "Cevap bekliyor";
                case "ANSWERED": return "Cevaplandı";
                case "REJECTED": return "Cevap reddedildi";
                case "REPORTED": return "Şikâyet edildi";
                case "UNANSWERED": return "Süresi doldu";
                case "BEKLIYOR": return "Cevap bekliyor";
                case "KAPANDI": return "Kapandı";
                default: return durum;
            }
        }

        private void FiltreUygula()
        {
            if (_tablo == null) return;
            List<string> parcalar = new List<string>();
            // Indexes 4 and above, other than 5, add no status clause and show every status.
            // ISNULL makes a row without a reason code count as not sent.
            switch (cmbDurum.SelectedIndex)
            {
                case 0: parcalar.Add("Durum = 'Cevap bekliyor'"); break;
                case 1: parcalar.Add("(Durum = 'Cevaplandı' OR Durum = 'CEVAP GÖNDERİLDİ' OR Durum = 'Kapandı' OR Durum = 'Süresi doldu')"); break;
                case 2: parcalar.Add("Durum = 'Cevap reddedildi'"); break;
                case 3: parcalar.Add("Durum = 'Şikâyet edildi'"); break;
                case 5: parcalar.Add("Durum = 'Cevap bekliyor' AND ISNULL(_nedenKod, '') <> 'gonderildi'"); break;
            }
            PazaryeriSecenegi seciliPazaryeri = SeciliPazaryeri();
            if (seciliPazaryeri != null && !string.IsNullOrEmpty(seciliPazaryeri.Anahtar))
                parcalar.Add("_pazaryeri = '" + seciliPazaryeri.Anahtar.Replace("'", "''") + "'");
            MagazaSecenegi magaza = cmbMagaza.SelectedItem as MagazaSecenegi;
            // A store selection limits the rows by both marketplace key and store id.
            if (magaza != null)
                parcalar.Add("_pazaryeri = '" + (magaza.Pazaryeri ?? "").Replace("'", "''") + "' AND _magazaId = '" + (magaza.MagazaId ?? "").Replace("'", "''") + "'");
            string ara = (txtAra.Text ?? "").Trim().ToLowerInvariant();
            if (ara.Length > 0)
                parcalar.Add("_arama LIKE '%" + Regex.Replace(ara, @"[\[\]\*%]", "[$0]").Replace("'", "''") + "%'");

            DataView gorunum = new DataView(_tablo);
            // With no parts the filter is empty and every row is shown.
            gorunum.RowFilter = string.Join(" AND ", parcalar);
            // Waiting rows sort by longest wait first. Ties, such as all non-waiting rows at 0,
            // fall back to the newest creation time first.
            gorunum.Sort = "_saat DESC, _olusmaHam DESC";
            // Each call binds a new view. Hiding, widths and the header are set again after this
            // point because they belong to the bound columns.
            dgv.DataSource = gorunum;

            foreach (string ad in GizliSutunlar)
                if (dgv.Columns.Contains(ad)) dgv.Columns[ad].Visible = false;
            if (dgv.Columns.Contains("Pazaryeri")) dgv.Columns["Pazaryeri"].FillWeight = 70;
            if (dgv.Columns.Contains("Sahibine"))
            {
                dgv.Columns["Sahibine"].HeaderText = "Mağaza sahibine";
                dgv.Columns["Sahibine"].FillWeight = 140;
                dgv.Columns["Sahibine"].SortMode = DataGridViewColumnSortMode.NotSortable;
                dgv.Columns["Sahibine"].ToolTipText = SahibineNedeni.Sar("Sorunun mağaza sahibinin telefonuna ne zaman gittiğini ya da neden gitmediğini gösterir. Ne yapılacağını görmek için hücrenin üzerine gelin.", 90);
            }
            if (dgv.Columns.Contains("Soru")) dgv.Columns["Soru"].FillWeight = 220;
            if (dgv.Columns.Contains("Ürün")) dgv.Columns["Ürün"].FillWeight = 160;
            if (dgv.Columns.Contains("Cevabımız")) dgv.Columns["Cevabımız"].FillWeight = 160;

            // The written text is remembered so ListeYazisiniTazele can later tell whether the
            // label still shows it.
            _sonListeYazisi = ListeYazisi(gorunum);
            lblDurum.Text = _sonListeYazisi;

            // An empty view has no current row, so the panel is reset to its prompt.
            if (gorunum.Count == 0) SeciliSoruyuGoster();
        }

        private void SatirlariRenklendir()
        {
            foreach (DataGridViewRow satir in dgv.Rows)
            {
                DataRowView v = satir.DataBoundItem as DataRowView;
                if (v == null) continue;
                double saat = v["_saat"] == DBNull.Value ? 0 : Convert.ToDouble(v["_saat"]);
                // Rejected rows get red text and skip the background shading.
                if (v["Durum"] == null ? false : v["Durum"].ToString() == "Cevap reddedildi")
                {
                    satir.DefaultCellStyle.ForeColor = Color.Firebrick;
                    continue;
                }
                // Since `_saat` is 0 for non-waiting rows, only waiting rows are shaded: 25 hours
                // gives light red, 15 hours light orange, and under 12 no shading.
                if (saat >= 20)
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(255, 220, 220);
                }
                else if (saat >= 12)
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 210);
                }
            }
        }

        private void SeciliSoruyuGoster()
        {
            DataRowView secili = dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as DataRowView : null;
            // With no selection, the panel shows a prompt and the answer box is cleared before the
            // button states are recomputed.
            if (secili == null)
            {
                lblSoru.Text = "Listeden bir soru seçin.";
                txtCevap.Text = "";
                CevapDurumunuTazele();
                return;
            }
            lblSoru.Text = "SORU: " + secili["Soru"] +
                           Environment.NewLine +
                           "Ürün: " + secili["Ürün"] + "   |   " + PazaryeriAdi(secili) + " / Mağaza: " + secili["Mağaza"] + "   |   " + secili["Tarih"];
            // An answer already stored for the row is loaded into the box.
            string cevap = (secili["Cevabımız"] == null ? "" : secili["Cevabımız"].ToString());
            txtCevap.Text = string.IsNullOrWhiteSpace(cevap) ? "" : cevap;
            CevapDurumunuTazele();
        }

        private void CevapDurumunuTazele()
        {
            string t = (txtCevap.Text == null ? "" : txtCevap.Text.Trim());
            // The count and the limits below use the trimmed text.
            lblSayac.Text = t.Length + " / 2000 karakter (en az 10)";
            // The moderation message is worded for the selected row's marketplace.
            string sebep = ModerasyonSorunu(t, PazaryeriAdi(dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as DataRowView : null));

            DataRowView secili = dgv.CurrentRow != null ? dgv.CurrentRow.DataBoundItem as DataRowView : null;
            bool secimVar = secili != null;
            string durumSatiri = secimVar ? ((secili["Durum"] == null ? "" : secili["Durum"].ToString()).Trim()) : "";
            bool trendyolSatiri = secimVar && TrendyolSatiriMi(secili);
            bool cevaplanabilir = secimVar && CevapGonderilebilirDurum(durumSatiri, trendyolSatiri);

            // A status that cannot be answered takes priority. Next comes the note for an already
            // sent Trendyol answer, then any moderation message.
            if (secimVar && !cevaplanabilir)
                lblUyari.Text = "Cevap gönderilemez: bu soru cevap beklemiyor" + (durumSatiri.Length > 0 ? " (" + durumSatiri + ")." : ".");
            else if (sebep == null && trendyolSatiri && durumSatiri == "CEVAP GÖNDERİLDİ")
                lblUyari.Text = "Cevap gönderildi; yeni cevap yalnız Trendyol reddettiyse gider (önce kontrol edilir).";
            else
                lblUyari.Text = sebep == null ? "" : sebep;

            // The button needs an answerable status, 10 to 2000 trimmed characters, no moderation
            // message and no run in progress, so 9 characters keep it disabled.
            btnCevapla.Enabled = cevaplanabilir && t.Length >= 10 && t.Length <= 2000 && sebep == null && !_calisiyor;
            if (btnTaslak != null) btnTaslak.Enabled = secimVar && !_calisiyor;
            if (btnUrunNotu != null) btnUrunNotu.Enabled = secimVar && !_calisiyor && !_urunNotuAciliyor;
        }

        private static bool CevapGonderilebilirDurum(string durumEtiketi, bool trendyolSatiri)
        {
            switch ((durumEtiketi ?? "").Trim())
            {
                case "Cevap bekliyor":
                case "SAHİBİNDE":
                case "Cevap reddedildi":
                    return true;
                // An answer already sent stays answerable only for Trendyol rows.
                case "CEVAP GÖNDERİLDİ":
                    return trendyolSatiri;
                default:
                    return false;
            }
        }

        private static string ModerasyonSorunu(string metin)
        {
            // Without a marketplace name, the Trendyol wording is used.
            return ModerasyonSorunu(metin, "Trendyol");
        }

        private static string ModerasyonSorunu(string metin, string pazaryeriAdi)
        {
            string sonuc = ModerasyonSorunuTrendyol(metin);
            // Null, blank or "Trendyol" names keep the text as it is. Other names change "Trendyol
            // bu cevabı reddeder" to "<name> bu cevabı reddedebilir".
            if (sonuc == null || string.IsNullOrWhiteSpace(pazaryeriAdi) || pazaryeriAdi == "Trendyol") return sonuc;
            return sonuc.Replace("Trendyol bu cevabı reddeder", pazaryeriAdi + " bu cevabı reddedebilir");
        }

        private static string ModerasyonSorunuTrendyol(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            string k = metin.ToLowerInvariant();
            // The first pattern matches a mobile number starting with 5, with an optional +90 or 0
            // prefix and spaces or dashes, e.g. "0532 123 45 67". The second matches 0 followed by
            // ten digits grouped 3-3-2-2.
            if (Regex.IsMatch(metin, @"(\+?90[\s\-]?)?0?[\s\-]?\(?5\d{2}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}")
             || Regex.IsMatch(metin, @"\b0\s*\(?\d{3}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}\b"))
                return "Cevapta telefon numarası var — Trendyol bu cevabı reddeder.";
            // Any "@" together with any "." anywhere in the text counts as an e-mail address. The
            // checks run in order, and the first match is returned.
            if (k.Contains("@") && k.Contains(".")) return "Cevapta e-posta adresi var gibi görünüyor — Trendyol bu cevabı reddeder.";
            if (k.Contains("http") || k.Contains("www.") || k.Contains(".com") || k.Contains(".net"))
                return "Cevapta site adresi/link var — Trendyol bu cevabı reddeder.";
            // Only these three channel names are looked for, in the lower-cased text.
            if (k.Contains("whatsapp") || k.Contains("telegram") || k.Contains("instagram"))
                return "Cevapta başka bir iletişim kanalı geçiyor — Trendyol bu cevabı reddeder.";
            return null;
        }

    }
}
