/*
 * Fetches customer questions from Trendyol and from the other registered marketplace question
 * sources into a shared question table, then reloads the form from that table; it also offers a
 * dialog that previews one raw Trendyol response. SorulariCekAsync picks its targets from the
 * marketplace and store selections. It pages through each Trendyol store with SorulariGetirAsync,
 * which signs requests with Yetkilendir and builds rows with SoruyuAyikla and Metin, and hands
 * each store's rows to TrendyolSorularDb.SorulariYaz. Other sources go through
 * PazaryeriOtomatikSoruCevap.CekVeYazAsync. A run shares _calisiyor, _iptal, the buttons and
 * lblDurum, and collects per-store failures instead of stopping, so only a user stop ends it
 * early.
 */
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol mağaza müşteri soruları (Q&A entegrasyonu).
    /// Sorular https://apigw.trendyol.com/integration/qna/sellers/{sellerId}/questions/filter
    /// adresinden, mağazaya ait API anahtarı + gizli anahtarla (Basic auth) çekilir.
    /// </summary>
    public partial class Trendyol_musteri_sorulari : Form
    {
        #region Soru çekme (anlık)

        /// <summary>
        /// Entry point of a fetch run; it must be called on the UI thread because it reads combo
        /// boxes and sets control state between awaits, all of which resume there through
        /// ConfigureAwait(true).
        /// </summary>
        private async Task SorulariCekAsync()
        {
            // Guards against a second run while one is active; the flag is set only after targets
            // are known and is cleared in the finally block.
            if (_calisiyor)
                return;

            // Hangi pazaryeri(leri) çekilecek?
            var secPz = SeciliPazaryeri();
            string pzn = secPz?.Anahtar ?? "";
            // A selected store decides the marketplace on its own; with no store selected, an
            // empty marketplace key means every marketplace, so Trendyol and every other source
            // are included.
            var sMg = cmbMagaza.SelectedItem as MagazaSecenegi;
            // Trendyol burada hâlâ kendi kodunu kullanıyor.
            bool tyHedef = sMg != null ? sMg.Pazaryeri == TY : (pzn.Length == 0 || pzn == TY);
            var digerKaynaklar = new System.Collections.Generic.List<IPazaryeriSoruKaynagi>();
            // Applies the same selection rule to the non-Trendyol sources, comparing marketplace
            // keys case-insensitively.
            foreach (var k in PazaryeriSoruKaynaklari.Hepsi)
                if (sMg != null ? string.Equals(sMg.Pazaryeri, k.Pazaryeri, StringComparison.OrdinalIgnoreCase)
                                : (pzn.Length == 0 || string.Equals(pzn, k.Pazaryeri, StringComparison.OrdinalIgnoreCase)))
                    digerKaynaklar.Add(k);

            var hedefler = new System.Collections.Generic.List<TrendyolMagazaItem>();
            if (tyHedef)
            {
                // A selected Trendyol store narrows the run to that one store; otherwise every
                // store already loaded into _magazalar is used.
                if (sMg?.Ty != null)
                    hedefler.Add(sMg.Ty);
                else hedefler.AddRange(_magazalar);
            }

            // Shows the message only when there is truly nothing to do; if Trendyol is targeted
            // but its store list was never read, the run goes on and loads it below, e.g. no
            // selection, empty _magazalar and _tyMagazalarOkundu false.
            if (hedefler.Count == 0 && digerKaynaklar.Count == 0 && (!tyHedef || _tyMagazalarOkundu))
            {
                MessageBox.Show("Trendyol mağazası bulunamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The running flag, a fresh cancellation source and the button states are set
            // together; the finally block resets them and re-evaluates the answer button through
            // CevapDurumunuTazele.
            _calisiyor = true;
            _iptal = new CancellationTokenSource();
            btnCek.Enabled = false;
            btnDurdur.Enabled = true;
            btnCevapla.Enabled = false;
            int toplam = 0;
            try
            {
                var durumSuzgeci = DurumSuzgeci();
                // Combo index 1 selects a 14-day window; any other index, including none, falls
                // back to 7 days.
                int gun = cmbAralik.SelectedIndex == 1 ? 14 : 7;

                // The Progress is created on the UI thread, so reports sent from the pool threads
                // that SorulariGetirAsync continues on are posted back here before touching the
                // label.
                var ilerleme = new Progress<string>(m => lblDurum.Text = m);

                var sorunlular = new List<string>();
                if (tyHedef && hedefler.Count == 0 && !_tyMagazalarOkundu)
                {
                    // Loads the Trendyol store list on demand; if it still cannot be read, the
                    // failure is recorded rather than silently reusing an older list.
                    await MagazalariYukleAsync().ConfigureAwait(true);
                    // Hiç mağaza yüklenmediyse eski _magazalar'dan sessizce devam etme — hata kaydet.
                    if (_tyMagazalarOkundu)
                        hedefler.AddRange(_magazalar);
                    else
                        sorunlular.Add("Trendyol — mağaza listesi alınamadı, Trendyol soruları ÇEKİLMEDİ");

                }

                foreach (var magaza in hedefler)
                {
                    if (_iptal.IsCancellationRequested) break;
                    try
                    {
                        var sonuc = await SorulariGetirAsync(magaza, durumSuzgeci, gun, ilerleme, _iptal.Token).ConfigureAwait(true);
                        if (sonuc.Sorular.Count > 0)
                            await Task.Run(new System.Action(() => TrendyolSorularDb.SorulariYaz(sonuc.Sorular))).ConfigureAwait(true);
                        toplam += sonuc.Sorular.Count;
                        if (!string.IsNullOrWhiteSpace(sonuc.Hata))
                            sorunlular.Add(magaza.MagazaAdi + (sonuc.Yarim ? " (yarım: " + sonuc.Sorular.Count + " soru alındı)" : "") + " — " + sonuc.Hata);
                    }
                    catch (OperationCanceledException) when (_iptal.IsCancellationRequested)
                    {
                        // A stop requested by the user is rethrown to the outer handler, which
                        // ends the whole run.
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // Any other cancellation, such as one raised by the HTTP client itself,
                        // counts as a timeout for this store only, and the loop moves to the next
                        // store.
                        sorunlular.Add(magaza.MagazaAdi + " — zaman aşımı (yanıt 90 saniyede gelmedi)");
                    }
                    catch (Exception ex)
                    {
                        sorunlular.Add(magaza.MagazaAdi + " — " + ex.Message);
                    }
                }

                foreach (var kaynak in digerKaynaklar)
                {
                    if (_iptal.IsCancellationRequested) break;


                    List<SoruMagazasi> liste;
                    try
                    {
                        lblDurum.Text = kaynak.GorunenAd + ": mağazalar okunuyor...";
                        liste = await kaynak.MagazalariGetirAsync(_iptal.Token).ConfigureAwait(true);
                        // The store cache is refreshed as soon as a source returns its list,
                        // before any of its questions are read.
                        MagazaOnbelleginiGuncelle(kaynak, liste);
                    }
                    catch (OperationCanceledException) when (_iptal.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        sorunlular.Add(kaynak.GorunenAd + " — mağazalar alınamadı: " + ex.Message);
                        // A source whose store list fails is skipped entirely, but the remaining
                        // sources still run.
                        continue;
                    }

                    foreach (var m in liste)
                    {
                        if (_iptal.IsCancellationRequested) break;
                        if (m == null) continue;
                        // With a specific store selected, only the matching store id
                        // (case-insensitive) is fetched from this source.
                        if (sMg != null && !string.Equals(sMg.MagazaId, m.MagazaId, StringComparison.OrdinalIgnoreCase)) continue;
                        lblDurum.Text = kaynak.GorunenAd + " / " + m?.ToString() + ": sorular okunuyor...";
                        try
                        {
                            // CekVeYazAsync both reads and stores the questions; Tam being false
                            // marks an incomplete fetch whose count and Hata are reported.
                            var sonuc = await PazaryeriOtomatikSoruCevap.CekVeYazAsync(kaynak, m, _iptal.Token, false).ConfigureAwait(true);
                            toplam += sonuc.Sorular.Count;
                            if (!sonuc.Tam)
                                sorunlular.Add(kaynak.GorunenAd + " / " + m?.ToString() + (sonuc.Sorular.Count > 0 ? " (yarım: " + sonuc.Sorular.Count + " soru alındı) — " : " — ") + sonuc.Hata);
                        }
                        catch (OperationCanceledException) when (_iptal.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            sorunlular.Add(kaynak.GorunenAd + " / " + m?.ToString() + " — " + ex.Message);
                        }
                    }
                }

                // The store box and the grid are rebuilt from the table only after every source
                // has finished.
                MagazaKutusunuDoldur();
                await TablodanDoldurAsync().ConfigureAwait(true);
                if (sorunlular.Count == 0)
                {
                    lblDurum.Text = "Tamamlandı: " + toplam + " soru okundu.";
                }
                else
                {
                    // Keeps only the store label before " — " or " (yarım" for the first three
                    // problems; with five problems the label reads "A, B, C +2".
                    var ozet = string.Join(", ", sorunlular.Select(x => x.Split(new[] { " — ", " (yarım" }, StringSplitOptions.None)[0]).Take(3));
                    if (sorunlular.Count > 3) ozet += " +" + (sorunlular.Count - 3);
                    lblDurum.Text = "Tamamlandı: " + toplam + " soru. " + sorunlular.Count + " mağaza atlandı (" + ozet + ").";

                    // The detailed warning dialog appears only when no question at all was read;
                    // otherwise the summary label is enough.
                    if (toplam == 0)
                        MessageBox.Show(this, "Hiçbir mağazadan soru alınamadı:" + System.Environment.NewLine + System.Environment.NewLine +
                            string.Join(System.Environment.NewLine, sorunlular),
                            "Sorular çekilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                // After a stop, the grid is still reloaded so rows written before the stop are
                // shown; a failure of that reload is ignored.
                try { await TablodanDoldurAsync().ConfigureAwait(true); } catch { }
                lblDurum.Text = "Durduruldu.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sorular çekilirken hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _calisiyor = false;
                btnCek.Enabled = true;
                btnDurdur.Enabled = false;
                CevapDurumunuTazele();
            }
        }

        /// <summary>
        /// Filtre panelindeki soru durumu → API'ye gidecek "status" değeri.
        /// </summary>
        private string DurumSuzgeci()
        {
            // Index 5 also maps to waiting-for-answer; index 4 and any other index return null,
            // which leaves the status filter out of the request.
            switch (cmbDurum.SelectedIndex)
            {
                case 0: return "WAITING_FOR_ANSWER"; // Cevaplanmadı (yanıt bekleyen)
                case 1: return "ANSWERED";           // Cevaplandı
                case 2: return "REJECTED";           // Reddedildi
                case 3: return "REPORTED";           // Şikayet Edilmiş
                case 5: return "WAITING_FOR_ANSWER";
                default: return null;
            }
        }

        /// <summary>
        /// Bir mağazanın Trendyol soruları, sayfa sayfa.
        /// </summary>
        private async Task<CekimSonucu> SorulariGetirAsync(TrendyolMagazaItem magaza, string durum, int gun, IProgress<string> ilerleme, CancellationToken iptal)
        {
            // The result carries the rows, an error text and a partial flag; a missing store or
            // empty seller id yields an empty result with no error.
            var cikti = new CekimSonucu();
            var sonuc = cikti.Sorular;
            if (magaza == null || String.IsNullOrWhiteSpace(magaza.SellerId))
                return cikti;

            // The window is fixed once, so every page of this store is requested with the same
            // start and end milliseconds.
            long bitis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            long baslangic = DateTimeOffset.Now.AddDays(-gun).ToUnixTimeMilliseconds();

            // toplamSayfa is assigned from each successful page before the loop test; every
            // failing path returns first, so the test never reads an unset value.
            int sayfa = 0, toplamSayfa;
            do
            {

                iptal.ThrowIfCancellationRequested();

                string url = QnaKok + magaza.SellerId + "/questions/filter"
                            + "?page=" + sayfa + "&size=" + SayfaBoyutu
                            + "&startDate=" + baslangic + "&endDate=" + bitis
                            + (String.IsNullOrWhiteSpace(durum) ? "" : "&status=" + durum);

                try
                {
                    using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        Yetkilendir(istek, magaza);
                        // ConfigureAwait(false) keeps parsing off the UI thread; this method
                        // touches no controls and reports only through the IProgress.
                        using (var yanit = await _http.SendAsync(istek, iptal).ConfigureAwait(false))
                        {
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!yanit.IsSuccessStatusCode)
                            {
                                // 401 and 403 get a fixed key message; any other failure shows the
                                // body with newlines flattened and passed through Kirp using
                                // SayfaBoyutu as the limit.
                                cikti.Hata = "HTTP " + (int)yanit.StatusCode + (yanit.StatusCode == System.Net.HttpStatusCode.Unauthorized || yanit.StatusCode == System.Net.HttpStatusCode.Forbidden
                                    ? " (API anahtarı pasif ya da yetkisiz)"
                                    : ": " + Kirp((govde ?? "").Replace('\n', ' '), SayfaBoyutu));
                                // The fetch is marked partial when earlier pages had already added
                                // rows.
                                cikti.Yarim = sonuc.Count > 0;
                                return cikti;
                            }


                            var kok = Newtonsoft.Json.Linq.JObject.Parse(govde);
                            var liste = kok["content"] as Newtonsoft.Json.Linq.JArray;
                            // A missing totalPages means one page, and values below 1 are raised
                            // to 1, e.g. totalPages 0 still ends after page 0.
                            toplamSayfa = (kok["totalPages"] == null) ? 1 : Math.Max(1, (int)kok["totalPages"]);

                            if (liste != null)
                                foreach (var s in liste)
                                    sonuc.Add(SoruyuAyikla(s, magaza));
                        }
                    }

                    if (ilerleme != null)
                        ilerleme.Report(magaza.MagazaAdi + ": " + sonuc.Count + " soru okundu...");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown untouched so the caller can tell a user stop from a
                    // timeout.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error, such as invalid JSON or a failed cast, ends this store and
                    // keeps the rows already collected.
                    cikti.Hata = ex.Message;
                    cikti.Yarim = sonuc.Count > 0;
                    return cikti;
                }

                // Paging stops after the last reported page, or quietly after a stop request,
                // returning the collected rows without an error.
                sayfa++;
            } while (sayfa < toplamSayfa && !iptal.IsCancellationRequested);

            return cikti;
        }

        /// <summary>Basic auth + gerekli diğer header'lar.</summary>
        private static void Yetkilendir(HttpRequestMessage istek, TrendyolMagazaItem magaza)
        {
            // The key and secret are joined with a colon, ASCII-encoded and Base64-encoded into
            // the standard Basic scheme.
            string yp = magaza.ApiKey + ":" + magaza.ApiSecret;
            istek.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(yp)));
            // TryAddWithoutValidation lets the header be set without the typed parser rejecting
            // its format.
            istek.Headers.TryAddWithoutValidation("User-Agent", "pazarapi_dev");
            istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Bir sorunun JSON'undan ortak tabloya kayıt çıkar.
        /// Trendyol'un gönderdiği tarih epoch milisaniye (long) → yerel DateTime'a çevrildi.
        /// </summary>
        private static TrendyolSorularDb.SoruSatiri SoruyuAyikla(Newtonsoft.Json.Linq.JToken s, TrendyolMagazaItem magaza)
        {
            // Each row is tagged with the store's seller id and name; a missing question id
            // becomes 0.
            var satir = new TrendyolSorularDb.SoruSatiri
            {
                MagazaId = magaza.SellerId,
                MagazaAdi = magaza.MagazaAdi,
                SoruId = s["id"] == null ? 0L : (long)s["id"],
                Musteri = Metin(s["userName"]),
                UrunAdi = Metin(s["productName"]),
                UrunKodu = Metin(s["productMainId"]),
                SoruMetni = Metin(s["text"]),
                Durum = Metin(s["status"]),
                WebUrl = Metin(s["webUrl"]),
                ResimUrl = Metin(s["imageUrl"]),
                RedSebebi = Metin(s["reason"]),
            };

            // 0 veya eksikse tarih boş bırakılır.
            long oku;
            // The timestamp is read from the token's text with invariant culture; a missing, null,
            // unparseable, zero or negative value leaves OlusmaTarihi unset.
            if (s["creationDate"] != null && s["creationDate"].Type != Newtonsoft.Json.Linq.JTokenType.Null &&
                long.TryParse(s["creationDate"].ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out oku) && oku > 0)
                satir.OlusmaTarihi = DateTimeOffset.FromUnixTimeMilliseconds(oku).LocalDateTime;

            // answer hem null (henüz cevap yok) hem de { text, ... } nesnesi olabilir.
            var answer = s["answer"];
            // An object answer contributes its text field; a plain value is used as its own text.
            if (answer != null && answer.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                satir.CevapMetni = answer.Type == Newtonsoft.Json.Linq.JTokenType.Object ? Metin(answer["text"]) : Metin(answer);

            return satir;
        }

        /// <summary>
        /// JSON null, a missing token or whitespace-only text all become null; other text is
        /// returned trimmed.
        /// </summary>
        private static string Metin(Newtonsoft.Json.Linq.JToken t)
        {
            if (t == null || t.Type == Newtonsoft.Json.Linq.JTokenType.Null) return null;
            string d = t.ToString();
            return String.IsNullOrWhiteSpace(d) ? (string)null : d.Trim();
        }

        #endregion

        #region Ham yanıt önizleme

        /// <summary>
        /// Shows the first three questions of one store, unfiltered by status, in a read-only
        /// dialog for inspection.
        /// </summary>
        private async Task HamYanitiGosterAsync()
        {
            // When the selected item is not a TrendyolMagazaItem, the first loaded store is used
            // instead.
            var magaza = cmbMagaza.SelectedItem as TrendyolMagazaItem;
            if (magaza == null)
            {
                if (_magazalar.Count == 0)
                {
                    MessageBox.Show("Önce mağazalar yüklensin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                magaza = _magazalar[0];
            }

            string eskiDurum = lblDurum.Text;
            lblDurum.Text = "Ham yanıt alınıyor...";
            try
            {
                long bitis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                long baslangic = DateTimeOffset.Now.AddDays(cmbAralik.SelectedIndex == 1 ? -14 : -7).ToUnixTimeMilliseconds();
                // Uses the same 7/14-day rule as a fetch run but fixes the page size at 3 and
                // sends no status filter.
                string url = QnaKok + magaza.SellerId + "/questions/filter?page=0&size=3&startDate=" + baslangic + "&endDate=" + bitis;
                int kod;
                string govde;
                using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    Yetkilendir(istek, magaza);
                    // No cancellation token is passed, so this request cannot be stopped from the
                    // form.
                    using (var yanit = await _http.SendAsync(istek).ConfigureAwait(true))
                    {
                        kod = (int)yanit.StatusCode;
                        govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(true);
                    }
                }

                string durumMetni = govde;
                // JSON bodies are re-indented for reading; anything that fails to parse is shown
                // as received.
                try { durumMetni = Newtonsoft.Json.Linq.JToken.Parse(govde).ToString(); }
                catch { }

                var metin = "MAĞAZA: " + magaza.MagazaAdi + "  (satıcı no: " + magaza.SellerId + ")" + System.Environment.NewLine +
                            "İSTEK : " + url + System.Environment.NewLine +
                            "HTTP  : " + kod + System.Environment.NewLine +
                            new string('-', 90) + System.Environment.NewLine + durumMetni;

                // The dialog is modal and disposed once it closes, after which the previous status
                // text is restored.
                using (var f = new System.Windows.Forms.Form())
                {
                    f.Text = "Trendyol Ham Yanıt — soru listesi";
                    f.Size = new System.Drawing.Size(1000, 700);
                    f.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                    var tb = new System.Windows.Forms.TextBox
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = System.Windows.Forms.ScrollBars.Both,
                        WordWrap = false,
                        Font = new System.Drawing.Font("Consolas", 9F),
                        Text = metin,
                    };
                    var pnl = new System.Windows.Forms.FlowLayoutPanel
                    {
                        Dock = System.Windows.Forms.DockStyle.Bottom,
                        Height = 40,
                        FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                        Padding = new System.Windows.Forms.Padding(10, 6, 10, 6),
                    };
                    var btnKop = new System.Windows.Forms.Button { Text = "Panoya Kopyala", Width = 130, Height = 26 };
                    // Clipboard failures are swallowed so the copy button never throws out of the
                    // dialog.
                    btnKop.Click += (s2, e2) => { try { System.Windows.Forms.Clipboard.SetText(metin); } catch { } };
                    pnl.Controls.Add(btnKop);
                    f.Controls.Add(tb);
                    f.Controls.Add(pnl);
                    f.ShowDialog(this);
                }
                lblDurum.Text = eskiDurum;
            }
            catch (Exception hata)
            {
                lblDurum.Text = eskiDurum;
                MessageBox.Show("Ham yanıt alınamadı: " + hata.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
