/*
 * Manages per-product turns on a remote AI queue for N11 matching and shows their state in one
 * status label. BeginAiTurnScope puts a lease in ambient per-flow storage. Each AI call then
 * brackets itself with BeginAiCallTurnAsync and EndAiCallTurnAsync. The first call posts a turn
 * request and, if the server does not report it running, polls the status endpoint until it runs.
 * The lease gate serialises changes to the turn id, call count and held-time totals.
 * EndAiTurnScopeAsync restores the previous lease, clears the call count, sends the finish request
 * with retries and logs an acquire/release summary, while a dictionary of UI states keyed by turn
 * id drives the label text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Polled by WaitForN11AiProductTurnRunningAsync with a body holding only the turn id under
        /// "referans_id".
        /// </summary>
        private const string N11AiQueueStatusUrl = "https://ai.queue-host.example/v1/queue/status";
        /// <summary>
        /// StartN11AiProductTurnAsync posts new turns here, and FinishN11AiProductTurnAsync appends
        /// "/{escaped id}/finish" to this same base.
        /// </summary>
        private const string N11AiProductTurnUrl = "https://ai.queue-host.example/v1/product-turns";
        /// <summary>
        /// Upper bound on total polling time in WaitForN11AiProductTurnRunningAsync. It is checked
        /// after each poll, so the real wait can exceed it by up to one poll cycle.
        /// </summary>
        private const int N11AiTurnMaximumQueueWaitSeconds = 600;
        /// <summary>
        /// Subtracted from the server's queue position in N11BeklemeSirasi, so positions 1 to 4
        /// show as no wait and position 7 shows as 3.
        /// </summary>
        private const int N11ServerGpuMaxConcurrency = 4;
        /// <summary>
        /// Null until PrepareAiQueueStatusLabel creates it, and RenderAiQueueStatusLabel skips the
        /// UI update while it is null or disposed.
        /// </summary>
        private Label _lblAiQueueStatus;

        private const string N11MatchCacheUrl = "https://www.cache-host.example/opencart_pazaryeri_entegrasyonu/eslestirme_onbellek.php";
        private const bool N11MatchCacheEnabled = true;
        private const int N11MatchCacheTimeoutSeconds = 20;

        private N11StoreInfo _selectedStore;
        private ProductRecord _currentProduct;
        private VisionHint _visionHint;
        private CategoryCandidate _bestCategory;

        private const string BrandModeOriginal = "Ürünün Orijinal Markası Gitsin";
        private const string BrandModeCustom = "Kendi Markamı Yazacağım";
        private const string BrandModeOther = "Diğer Olarak Gitsin";

        private N11_marka_ayarlari _markaAyarFormu;
        private const int N11CategoryAttributeCacheDays = 7;

        private int _ustUsteHataSayisi = 0;

        private int _gorselAnalizCezaSayaci = 0;
        private int _gcSayaci = 0;

        private long _totalInputTokens = 0;
        private long _totalOutputTokens = 0;
        private long _totalTokens = 0;
        private decimal _estimatedTotalUsd = 0m;

        /// <summary>
        /// When no turn states exist but this is true, RenderAiQueueStatusLabel shows the
        /// "eşleştirme sürüyor" text in blue instead of the idle text.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Checked by N11DurdurulduysaAt before each submit attempt and each status poll. It also
        /// decides whether a cancellation is rethrown or treated as a timeout to retry.
        /// </summary>
        private bool _stopRequested;
        private const int PbN11DelayBetweenBatchSendMs = 1000;
        private const int MagazaBasinaAzamiDeneme = 5;

        /// <summary>
        /// The composite primary key allows one row per (tedarikci, urun_kodu) pair, and IF NOT
        /// EXISTS lets the statement run on every start without error.
        /// </summary>
        public const string N11ElleDuzeltmeTablosuSql = @"
CREATE TABLE IF NOT EXISTS n11_elle_duzeltme
(
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    versiyon INTEGER NOT NULL,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, urun_kodu)
);";

        /// <summary>
        /// Keyed by (tedarikci, kod), so each supplier code maps to at most one catalog_id.
        /// kayit_tarihi defaults to local time when no value is inserted.
        /// </summary>
        public const string N11KatalogTablosuSql = @"
CREATE TABLE IF NOT EXISTS n11_katalog_baglama
(
    tedarikci TEXT NOT NULL,
    kod TEXT NOT NULL,
    catalog_id INTEGER NOT NULL,
    katalog_basligi TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, kod)
);";

        /// <summary>
        /// Static, so one dictionary is shared by every instance of this form.
        /// </summary>
        private static Dictionary<string, long> _n11KatalogOnbellek;

        private const string AiSunucuProxyUrl = "https://ai.queue-host.example/v1/proxy";

        private System.Windows.Forms.Timer _logFlushTimer;
        private bool _logTimerStarted = false;
        private int _pendingUiLogCount;
        private const int UiLogFlushIntervalMs = 250;
        private const int UiLogMaxBatchLines = 80;
        private const int MaxRichLogChars = 3000;
        private const int TrimRichLogToChars = 1500;

        private N11_eslestirme_merkezi _eslesenlerFormu;

        private string _sayacTedarikci;
        private bool _sayacMesgul;
        private System.Windows.Forms.Timer _sayacTimer;

        /// <summary>
        /// Volatile so a flag written on one thread is read fresh by loops running on other
        /// threads.
        /// </summary>
        private volatile bool _kosuDuraklat;
        private volatile bool _kosuDuraklatildi;
        private bool _gonderimCalisiyor;
        private const int ProductFetchBatchSize = 1000;

        private IContainer components = null;
        private TextBox textBox1;
        private RichTextBox richTextBox1;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private TextBox textBox2;
        private Button button1;
        private Label label1;
        private Label label2;
        private Label label3;
        private ComboBox comboBox3;
        private Label label4;
        private DataGridView dataGridView1;
        private DataGridView grdLog;
        private Button btnMarkaAyarlari;
        private Label lblTedarikciListe;
        private CheckedListBox chkTedarikciler;
        private Button btnEslesenler;
        private Button btnFiltreAyarlari;
        private Label lblSayac;
        private Button button2;
        private Button button4;
        private Button button5;
        private Label lblBakiye;
        private Label label5;
        private Label label6;
        private ComboBox comboBox4;
        private CheckedListBox checkedListBoxMagazalar;
        private Button btnSeciliMagazalaraGonder;
        private Button btnSeciliUrunuGonder;
        private Button button3;
        private Button button6;
        private Button button7;
        private Button button8;
        private Button button9;
        private Button button10;
        private Button button11;
        private Button button12;
        private TableLayoutPanel tableLayoutPanel1;

        private bool _tekUrunHazirliklariTamam;

        /// <summary>
        /// The early null check makes repeated calls harmless: only the first call creates and adds
        /// the label.
        /// </summary>
        private void PrepareAiQueueStatusLabel()
        {
            // N11 için AI sırası göstergesi.
            if (_lblAiQueueStatus != null)
                return;

            _lblAiQueueStatus = new Label
            {
                Name = "lblAiSirasi",
                AutoSize = false,
                Dock = DockStyle.Bottom,
                Height = 27,
                Padding = new Padding(8, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 248, 250),
                ForeColor = Color.DarkGreen,
                Font = new Font(Font, FontStyle.Bold),
                Text = "AI hazır"
            };

            // Added to the form's own Controls and brought to the front of the z-order, which
            // WinForms also uses to order docking among bottom-docked siblings.
            Controls.Add(_lblAiQueueStatus);
            _lblAiQueueStatus.BringToFront();
        }

        /// <summary>
        /// Turns a server queue position into the number of turns still ahead of this one, because
        /// the first N11ServerGpuMaxConcurrency positions run at once. For example 3 gives 0, 9
        /// gives 5, and 0 or a negative value gives 0.
        /// </summary>
        private static int N11BeklemeSirasi(int sunucuSirasi)
        {
            if (sunucuSirasi <= 0)
                return 0;

            return Math.Max(0, sunucuSirasi - N11ServerGpuMaxConcurrency);
        }

        /// <summary>
        /// Adds or overwrites the entry for this id with "preparing" at position 0 and redraws the
        /// label. Blank ids are ignored.
        /// </summary>
        private void RegisterAiQueueUiRequest(string referenceId)
        {
            if (string.IsNullOrWhiteSpace(referenceId))
                return;

            lock (_aiQueueUiLock)
            {
                _aiQueueUiStates[referenceId] = new AiQueueUiState
                {
                    Status = "preparing",
                    Position = 0
                };
            }

            RenderAiQueueStatusLabel();
        }

        /// <summary>
        /// Creates the entry if it is missing, so it works even when no Register call came first. A
        /// blank status falls back to "preparing" and a negative position is clamped to 0.
        /// </summary>
        private void UpdateAiQueueUiRequest(string referenceId, string status, int position)
        {
            if (string.IsNullOrWhiteSpace(referenceId))
                return;

            lock (_aiQueueUiLock)
            {
                AiQueueUiState state;
                if (!_aiQueueUiStates.TryGetValue(referenceId, out state))
                {
                    state = new AiQueueUiState();
                    _aiQueueUiStates[referenceId] = state;
                }

                state.Status = string.IsNullOrWhiteSpace(status) ? "preparing" : status;
                state.Position = Math.Max(0, position);
            }

            RenderAiQueueStatusLabel();
        }

        /// <summary>
        /// Dropping the entry and redrawing lets the label fall back to the next-priority text, or
        /// to the idle text once no entries remain.
        /// </summary>
        private void RemoveAiQueueUiRequest(string referenceId)
        {
            if (string.IsNullOrWhiteSpace(referenceId))
                return;

            lock (_aiQueueUiLock)
            {
                _aiQueueUiStates.Remove(referenceId);
            }

            RenderAiQueueStatusLabel();
        }

        /// <summary>
        /// Picks one message by priority: any running entry, then the queued entry, then any other
        /// pending entry, then _isRunning, then idle. For example, queued entries at positions 5
        /// and 9 take the minimum 5, which N11BeklemeSirasi turns into 1, giving "1. sıradasınız".
        /// A minimum of 4 or less shows the "sırasına alındı" text instead.
        /// </summary>
        private void RenderAiQueueStatusLabel()
        {
            string text;
            Color color;

            lock (_aiQueueUiLock)
            {
                // Text and colour are computed from a snapshot taken under the lock, and only the
                // finished values cross to the UI thread.
                List<AiQueueUiState> states = _aiQueueUiStates.Values.ToList();
                List<AiQueueUiState> queued = states
                    .Where(x => string.Equals(x.Status, "queued", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (states.Any(x => string.Equals(x.Status, "running", StringComparison.OrdinalIgnoreCase)))
                {
                    text = "Ürün eşleştiriliyor • AI çalışıyor";
                    color = Color.DarkGreen;
                }
                else if (queued.Count > 0)
                {
                    int position = N11BeklemeSirasi(queued.Min(x => x.Position));
                    text = position > 0
                        ? "AI ürün sırası: " + position + ". sıradasınız"
                        : "Ürün AI sırasına alındı";
                    color = Color.DarkOrange;
                }
                else if (states.Count > 0)
                {
                    text = "AI isteği sunucuya iletiliyor...";
                    color = Color.DimGray;
                }
                else if (_isRunning)
                {
                    text = "AI eşleştirmesi sürüyor...";
                    color = Color.RoyalBlue;
                }
                else
                {
                    text = "AI hazır";
                    color = Color.DarkGreen;
                }
            }

            // The label is checked again inside the delegate because BeginInvoke runs it later,
            // when the label may already be disposed.
            Action updateAction = () =>
            {
                if (_lblAiQueueStatus == null || _lblAiQueueStatus.IsDisposed)
                    return;

                _lblAiQueueStatus.Text = text;
                _lblAiQueueStatus.ForeColor = color;
            };

            // Once the form is disposing there is nothing to update, and marshalling to a
            // destroyed handle would fail.
            if (IsDisposed || Disposing)
                return;

            try
            {
                // BeginInvoke throws InvalidOperationException when the window handle does not
                // exist yet or was destroyed after the checks above, and that case is ignored.
                if (InvokeRequired)
                    BeginInvoke(updateAction);
                else
                    updateAction();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Creates a fresh lease with its own vector box and publishes both into ambient slots, so
        /// later AI calls in the same flow find them. The previous lease is not saved here, so a
        /// caller that wants to restore it must read _currentAiTurnLease.Value first and pass it to
        /// EndAiTurnScopeAsync with the returned lease.
        /// </summary>
        private AiTurnLease BeginAiTurnScope(string productCode)
        {
            AiTurnLease lease = new AiTurnLease(productCode);
            lease.VektorKutusu = new QwenVektorServisi.UrunBiletKutusu();
            _currentAiTurnLease.Value = lease;
            QwenVektorServisi.AktifUrunBileti.Value = lease.VektorKutusu;
            return lease;
        }

        /// <summary>
        /// Returns an empty id when no scope is active. Otherwise the gate is held across the
        /// network wait, so concurrent calls for one product share a single turn instead of each
        /// starting their own. Only the first call pays the queue wait. If
        /// StartN11AiProductTurnAsync throws, ActiveTurnId stays empty and ActiveCalls is not
        /// incremented, so the next call tries again.
        /// </summary>
        private async Task<string> BeginAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
                return string.Empty;

            await lease.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                {
                    // "N" formatting gives 32 hex digits with no hyphens, which makes every turn
                    // id unique.
                    string turnId = "N11_TURN_" + Guid.NewGuid().ToString("N");
                    await StartN11AiProductTurnAsync(turnId, lease.ProductCode).ConfigureAwait(false);

                    // Set only after StartN11AiProductTurnAsync returns, which happens once the
                    // server reports the turn as running.
                    lease.ActiveTurnId = turnId;
                    lease.HeldSinceUtc = DateTime.UtcNow;
                    lease.AcquireCount++;
                }

                // Each non-empty return must be matched by EndAiCallTurnAsync, because
                // ReleaseN11AiTurnAsync refuses to release while this count is above zero.
                lease.ActiveCalls++;
                return lease.ActiveTurnId;
            }
            finally
            {
                lease.Gate.Release();
            }
        }

        /// <summary>
        /// Drops the current turn id locally and starts a new one. Held time is added to the total
        /// and the old UI entry is removed, but no finish request is sent for the old id and
        /// ReleaseCount is not changed. ActiveCalls is left as it is, so the caller's pending call
        /// stays counted against the new turn.
        /// </summary>
        private async Task<string> RestartAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
                return string.Empty;

            await lease.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                {
                    // Counts the seconds the old turn was held so the summary logged at scope end
                    // stays complete.
                    lease.TotalHeldSeconds += (DateTime.UtcNow - lease.HeldSinceUtc).TotalSeconds;
                    RemoveAiQueueUiRequest(lease.ActiveTurnId);
                    lease.ActiveTurnId = string.Empty;
                }

                string turnId = "N11_TURN_" + Guid.NewGuid().ToString("N");
                await StartN11AiProductTurnAsync(turnId, lease.ProductCode).ConfigureAwait(false);

                lease.ActiveTurnId = turnId;
                lease.HeldSinceUtc = DateTime.UtcNow;
                lease.AcquireCount++;
                return turnId;
            }
            finally
            {
                lease.Gate.Release();
            }
        }

        /// <summary>
        /// Only decrements the count, floored at zero, and never releases the turn itself; release
        /// happens at scope end.
        /// </summary>
        private async Task EndAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
                return;

            await lease.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (lease.ActiveCalls > 0)
                    lease.ActiveCalls--;
            }
            finally
            {
                lease.Gate.Release();
            }
        }

        /// <summary>
        /// The ambient slot is restored first, so code after this call no longer sees the finished
        /// lease even if the release below fails. ActiveCalls is then forced to 0 so unmatched
        /// Begin calls cannot block the release. The summary is logged only if at least one turn
        /// was acquired.
        /// </summary>
        private async Task EndAiTurnScopeAsync(AiTurnLease lease, AiTurnLease restoreTo)
        {
            _currentAiTurnLease.Value = restoreTo;

            if (lease == null)
                return;

            await lease.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                lease.ActiveCalls = 0;
            }
            finally
            {
                lease.Gate.Release();
            }

            await ReleaseN11AiTurnAsync(lease, "ürün tamamlandı").ConfigureAwait(false);

            if (lease.AcquireCount > 0)
            {
                AppendLog(
                    "[ÜRÜN AI BİLET ÖZETİ] " + lease.ProductCode +
                    " | bilet_alma=" + lease.AcquireCount.ToString(CultureInfo.InvariantCulture) +
                    " | bilet_birakma=" + lease.ReleaseCount.ToString(CultureInfo.InvariantCulture) +
                    " | gpu_tutulan_sn=" + lease.TotalHeldSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Under the gate it captures and clears the active turn, adding held time and counting a
        /// release. It does nothing while calls are active or when no turn is held; the return
        /// inside try still releases the gate through finally. The finish request runs after the
        /// gate is released, so other waiters are not blocked by the network call. For example, a
        /// turn started 12.34 s ago is logged as "12.3".
        /// </summary>
        private async Task ReleaseN11AiTurnAsync(AiTurnLease lease, string reason)
        {
            string finishedTurnId = string.Empty;
            double heldSeconds = 0;

            await lease.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (lease.ActiveCalls > 0)
                    return;

                if (string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                    return;

                finishedTurnId = lease.ActiveTurnId;
                heldSeconds = (DateTime.UtcNow - lease.HeldSinceUtc).TotalSeconds;
                lease.TotalHeldSeconds += heldSeconds;
                lease.ActiveTurnId = string.Empty;
                lease.ReleaseCount++;
            }
            finally
            {
                lease.Gate.Release();
            }

            // An empty id here means one of the early returns above was taken, so there is nothing
            // to finish.
            if (finishedTurnId.Length == 0)
                return;

            AppendLog(
                "[ÜRÜN AI BİLETİ SERBEST] " + lease.ProductCode +
                " / neden=" + reason +
                " / bu_bilette_tutulan_sn=" + heldSeconds.ToString("0.0", CultureInfo.InvariantCulture));

            await FinishN11AiProductTurnAsync(finishedTurnId, lease.ProductCode).ConfigureAwait(false);
        }

        /// <summary>
        /// Null becomes empty and the text is trimmed before its length is measured. A
        /// 500-character text with max 400 returns its first 400 characters plus "...", 403
        /// characters in all.
        /// </summary>
        private static string AiMetniKisalt(string text, int max)
        {
            string safe = (text ?? string.Empty).Trim();
            if (safe.Length > max)
                return safe.Substring(0, max) + "...";
            return safe;
        }

        /// <summary>
        /// Throws OperationCanceledException so a stop follows the cancellation paths. In the
        /// polling loop it runs outside the try, so it ends the wait at once.
        /// </summary>
        private void N11DurdurulduysaAt()
        {
            if (_stopRequested)
                throw new OperationCanceledException("Durdurma istendi; AI sıra beklemesi bırakıldı.");
        }

        /// <summary>
        /// Needs a token, registers a UI entry, then posts the turn up to three times. Success
        /// requires a 2xx response with JSON "success" true; if the reported status is not
        /// "running", it then polls until the turn runs. Any failure after registration, including
        /// a stop, goes to the outer catch. That catch sends a finish request and removes the UI
        /// entry before rethrowing.
        /// </summary>
        private async Task StartN11AiProductTurnAsync(string productTurnId, string productCode)
        {
            // This check runs before registration and outside the try, so a missing token leaves
            // no UI entry and sends no finish request.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new Exception("Kullanıcı token bulunamadı.");

            RegisterAiQueueUiRequest(productTurnId);

            JObject body = new JObject
            {
                { "product_turn_id", productTurnId },
                { "platform", "N11" },
                { "urun_kodu", productCode ?? string.Empty }
            };

            try
            {
                const int maxSubmitAttempts = 3;

                for (int attempt = 1; attempt <= maxSubmitAttempts; attempt++)
                {
                    N11DurdurulduysaAt();

                    try
                    {
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, N11AiProductTurnUrl))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            request.Content = new StringContent(
                                body.ToString(Formatting.None),
                                Encoding.UTF8,
                                "application/json");

                            using (HttpResponseMessage response = await _aiHttpClient.SendAsync(request).ConfigureAwait(false))
                            {
                                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                JObject json = null;
                                // An unparsable body leaves json null, which counts as failure and
                                // makes the error message fall back to "HTTP <code>".
                                try { json = JObject.Parse(responseText); } catch { }

                                if (response.IsSuccessStatusCode && json != null && json["success"] != null && json["success"].Value<bool>())
                                {
                                    // The status is trimmed and lower-cased so comparisons are
                                    // case-insensitive, and a missing position counts as 0.
                                    string sunucuDurumu = ((json["status"] == null) ? string.Empty : json["status"].ToString()).Trim().ToLowerInvariant();
                                    int position = (json["position"] == null) ? 0 : json["position"].Value<int>();

                                    UpdateAiQueueUiRequest(productTurnId, sunucuDurumu, position);

                                    if (sunucuDurumu != "running")
                                        await WaitForN11AiProductTurnRunningAsync(productTurnId, productCode).ConfigureAwait(false);

                                    return;
                                }

                                int statusCode = (int)response.StatusCode;
                                // The message uses a non-empty "message" first, then "detail",
                                // then "HTTP <code>".
                                string message = json == null
                                    ? "HTTP " + statusCode.ToString()
                                    : (json["message"] != null && json["message"].ToString().Trim().Length > 0)
                                        ? json["message"].ToString()
                                        : json["detail"] != null
                                            ? json["detail"].ToString()
                                            : "HTTP " + statusCode.ToString();

                                // Only 408, 502, 503, 504 and 520 to 524 are retried; any other
                                // failing code, such as 400, 401 or 500, throws on the first
                                // attempt.
                                bool retryableHttp = statusCode == (int)HttpStatusCode.RequestTimeout
                                    || statusCode == (int)HttpStatusCode.BadGateway
                                    || statusCode == (int)HttpStatusCode.ServiceUnavailable
                                    || statusCode == (int)HttpStatusCode.GatewayTimeout
                                    || statusCode == 520
                                    || statusCode == 521
                                    || statusCode == 522
                                    || statusCode == 523
                                    || statusCode == 524;

                                // This plain Exception is not caught by the HttpRequestException
                                // or TaskCanceledException handlers below, so it goes straight to
                                // the outer catch.
                                if (!retryableHttp || attempt >= maxSubmitAttempts)
                                    throw new Exception("Ürün AI sırası alınamadı: " + message);

                                AppendLog(
                                    "[ÜRÜN AI BİLET RETRY] " + productCode +
                                    " | HTTP=" + statusCode.ToString() +
                                    " | deneme=" + attempt.ToString() + "/" + maxSubmitAttempts.ToString() +
                                    " | yanıt=" + AiMetniKisalt(responseText, 400));
                            }
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        if (attempt >= maxSubmitAttempts)
                            throw new Exception("Ürün AI sırasına ulaşılamadı: " + ex.Message, ex);

                        AppendLog(
                            "[ÜRÜN AI BİLET RETRY] " + productCode +
                            " | bağlantı_hatası | deneme=" + attempt.ToString() + "/" + maxSubmitAttempts.ToString() +
                            " | " + AiMetniKisalt(ex.Message, 300));
                    }
                    catch (TaskCanceledException ex) when (!_stopRequested)
                    {
                        // Reached only when no stop was requested, so an HttpClient timeout is
                        // retried like a connection error. After a stop, the cancellation
                        // propagates unchanged.
                        if (attempt >= maxSubmitAttempts)
                            throw new Exception("Ürün AI sırası isteği zaman aşımına uğradı.", ex);

                        AppendLog(
                            "[ÜRÜN AI BİLET RETRY] " + productCode +
                            " | zaman_aşımı | deneme=" + attempt.ToString() + "/" + maxSubmitAttempts.ToString());
                    }

                    // Back-off grows linearly: 500 ms after attempt 1 and 1000 ms after attempt 2.
                    // Attempt 3 always returns or throws before reaching this line.
                    await Task.Delay(500 * attempt).ConfigureAwait(false);
                }

                // Reached only if the loop ends without returning or throwing, which the attempt
                // checks inside the loop prevent.
                throw new Exception("Ürün AI sırası alınamadı.");
            }
            catch
            {
                // The finish request is sent even if the server never accepted the turn.
                // FinishN11AiProductTurnAsync also removes the UI entry registered above.
                await FinishN11AiProductTurnAsync(productTurnId, productCode).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Polls the status endpoint until the turn is running. It throws on a stop, on a status
        /// other than queued or running, after 10 consecutive poll
        /// failures, or after 600 seconds of total waiting.
        /// </summary>
        private async Task WaitForN11AiProductTurnRunningAsync(string productTurnId, string productCode)
        {
            // lastPosition starts at -1 so the first queued answer always counts as a change, and
            // -1 appears in the timeout log if no queued answer ever arrived.
            DateTime waitingStartedAt = DateTime.UtcNow;
            DateTime lastProgressLogAt = waitingStartedAt;
            int lastPosition = -1;
            int consecutiveErrors = 0;

            while (true)
            {
                N11DurdurulduysaAt();

                // The delay comes before every poll, including the first, so the first status
                // check happens about 750 ms after submission.
                await Task.Delay(750).ConfigureAwait(false);

                try
                {
                    // Each poll has its own 5-second limit. A timeout there raises
                    // TaskCanceledException, which the OperationCanceledException handler counts
                    // as an error unless a stop was requested.
                    using (CancellationTokenSource pollCancellation =
                        new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, N11AiQueueStatusUrl))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                        request.Content = new StringContent(
                            new JObject { { "referans_id", productTurnId } }.ToString(Formatting.None),
                            Encoding.UTF8,
                            "application/json");

                        using (HttpResponseMessage response =
                            await _aiHttpClient.SendAsync(request, pollCancellation.Token).ConfigureAwait(false))
                        {
                            string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            JObject json = null;
                            try { json = JObject.Parse(responseText); } catch { }

                            // A non-success reply becomes an HttpRequestException so it shares the
                            // error counting and logging below.
                            if (!response.IsSuccessStatusCode || json == null || json["success"] == null || !json["success"].Value<bool>())
                            {
                                throw new HttpRequestException("Ürün AI sıra durumu alınamadı. HTTP " + ((int)response.StatusCode).ToString());
                            }

                            // Reset only after a valid reply, so the limit of 10 counts
                            // consecutive failures, not total failures.
                            consecutiveErrors = 0;

                            string status = ((json["status"] == null) ? string.Empty : json["status"].ToString()).Trim().ToLowerInvariant();
                            int position = (json["position"] == null) ? 0 : json["position"].Value<int>();

                            UpdateAiQueueUiRequest(productTurnId, status, position);

                            if (status == "running")
                            {
                                AppendLog("[ÜRÜN AI BİLETİ ÇALIŞIYOR] " + productCode +
                                          " / kuyruk_bekleme_sn=" + (DateTime.UtcNow - waitingStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture));
                                return;
                            }

                            // Any status other than queued or running throws a plain Exception
                            // that neither catch handles, ending the wait at once.
                            if (status != "queued")
                            {
                                throw new Exception("Ürün AI sırası beklenmeyen duruma geçti: " + (status.Length == 0 ? "bilinmiyor" : status));
                            }

                            // Only updates the tracking values; the last position seen is what the
                            // timeout log reports.
                            if (position != lastPosition || (DateTime.UtcNow - lastProgressLogAt).TotalSeconds >= 15)
                            {
                                lastPosition = position;
                                lastProgressLogAt = DateTime.UtcNow;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Kullanıcı durdurduysa bekleme bırakılır; aksi halde zaman aşımı hata sayılır.
                    if (_stopRequested)
                        throw;

                    consecutiveErrors++;
                }
                catch (HttpRequestException ex)
                {
                    consecutiveErrors++;
                    // Logs the first failure and then every third one (3, 6, 9) to limit log
                    // volume; poll timeouts are counted but not logged.
                    if (consecutiveErrors == 1 || consecutiveErrors % 3 == 0)
                        AppendLog("[ÜRÜN AI SIRA SORGU RETRY] " + productCode + " / hata=" + AiMetniKisalt(ex.Message, 300) + " / ardışık=" + consecutiveErrors.ToString());
                }

                // Each cycle takes at least 750 ms and at most about 5.75 s, so ten consecutive
                // failures end the wait after roughly 7.5 to 57.5 seconds.
                if (consecutiveErrors >= 10)
                    throw new Exception("Ürün AI sıra durumuna uzun süre ulaşılamadı; GPU isteği başlatılmadı.");

                double elapsed = (DateTime.UtcNow - waitingStartedAt).TotalSeconds;
                // Elapsed time covers delays and request time alike, measured from before the
                // first poll.
                if (elapsed >= N11AiTurnMaximumQueueWaitSeconds)
                {
                    AppendLog(
                        "[ÜRÜN AI SIRASI ZAMAN AŞIMI] " + productCode +
                        " / bilet=" + productTurnId +
                        " / " + elapsed.ToString("0", CultureInfo.InvariantCulture) +
                        " sn boyunca " + lastPosition.ToString() + ". " +
                        "sıradan ilerlemedi; bilet bırakılıyor.");

                    throw new Exception(
                        "Ürün AI sırası " +
                        N11AiTurnMaximumQueueWaitSeconds.ToString(CultureInfo.InvariantCulture) +
                        " saniyede çalışmaya geçmedi; kuyruk tıkalı görünüyor.");
                }
            }
        }

        /// <summary>
        /// Sends up to three finish requests with an 8-second timeout each, counting any 2xx
        /// response as success. Request exceptions are caught per attempt, and if every attempt
        /// fails only a log line is written. A blank id does nothing, and a missing token skips the
        /// requests but still removes the UI entry in finally.
        /// </summary>
        private async Task FinishN11AiProductTurnAsync(string productTurnId, string productCode)
        {
            if (string.IsNullOrWhiteSpace(productTurnId))
                return;

            string lastError = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                    return;

                // The id is URL-escaped before being placed in the path.
                string finishUrl = N11AiProductTurnUrl + "/" + Uri.EscapeDataString(productTurnId) + "/finish";
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        using (CancellationTokenSource timeout =
                            new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        using (HttpRequestMessage request =
                            new HttpRequestMessage(HttpMethod.Post, finishUrl))
                        {
                            request.Headers.Authorization =
                                new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            // The endpoint receives an empty JSON object; the turn is identified
                            // only by the path.
                            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

                            using (HttpResponseMessage response =
                                await _aiHttpClient.SendAsync(request, timeout.Token).ConfigureAwait(false))
                            {
                                string responseText =
                                    await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (response.IsSuccessStatusCode)
                                {
                                    AppendLog("[ÜRÜN AI BİLETİ BIRAKILDI] " + productCode);
                                    return;
                                }

                                lastError = "HTTP " + ((int)response.StatusCode).ToString() +
                                            " / " + AiMetniKisalt(responseText, 200);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                    }

                    // Waits 400 ms after attempt 1 and 800 ms after attempt 2, with no wait after
                    // the last attempt.
                    if (attempt < 3)
                        await Task.Delay(400 * attempt).ConfigureAwait(false);
                }

                AppendLog(
                    "[ÜRÜN AI BİLETİ BIRAKILAMADI] " + productCode +
                    " / " + (lastError.Length == 0 ? "bilinmeyen hata" : lastError) +
                    " / sunucu güvenlik süresi sonunda otomatik bırakacak");
            }
            finally
            {
                // The UI entry is removed whether or not the server confirmed the finish, so the
                // label never keeps a stale turn.
                RemoveAiQueueUiRequest(productTurnId);
            }
        }

    } // class
} // namespace
