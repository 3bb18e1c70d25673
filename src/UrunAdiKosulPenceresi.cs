/*
 * A modal WinForms dialog that edits a product filter condition (Kosul) made of category and brand
 * checklists, name contains/excludes text and purchase price bounds. The constructor cleans the
 * incoming condition with KosulTemizle and builds the option lists from the preview products plus
 * any values already selected. It then creates the controls with Kur and fills them from the
 * condition. Selections live in two ordinal HashSets keyed by KarsilastirmaAnahtari, and the
 * _doluyor flag stops list refills from being treated as user clicks. Each text or checkbox edit
 * restarts a 250 ms timer whose tick recounts the matching products, and Tamam validates through
 * KosulOlustur before storing Sonuc and closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using static Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public sealed class UrunAdiKosulPenceresi : Form
    {
        /// <summary>
        /// Assigned only in Tamamla, after validation and KosulTemizle, so it stays null when the
        /// dialog is cancelled or closed another way.
        /// </summary>
        public Kosul Sonuc { get; private set; }

        private readonly List<UrunAdiKelimeKurali.OnizlemeUrunu> _urunler;
        /// <summary>
        /// True when the caller passed a product list, even an empty one. A null list means the
        /// products could not be read, which changes the empty-list placeholder and the counter
        /// message.
        /// </summary>
        private readonly bool _urunlerVar;
        private readonly List<Secenek> _kategoriler;
        private readonly List<Secenek> _markalar;
        /// <summary>
        /// Holds comparison keys rather than display values, so a selection survives search refills
        /// and re-sorting. Spellings that KarsilastirmaAnahtari maps to one key count as one
        /// selection.
        /// </summary>
        private readonly HashSet<string> _seciliKategoriler = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _seciliMarkalar = new HashSet<string>(StringComparer.Ordinal);

        private CheckedListBox _lstKategori;
        private CheckedListBox _lstMarka;
        private TextBox _txtKatAra;
        private TextBox _txtMarkaAra;
        private TextBox _txtIcerir;
        private TextBox _txtIcermez;
        private TextBox _txtFiyatAz;
        private TextBox _txtFiyatCok;
        private Label _lblKatSecili;
        private Label _lblMarkaSecili;
        private Label _lblSayac;

        /// <summary>
        /// Set while ListeyiDoldur rebuilds a list, so the ItemCheck events raised by
        /// SetItemChecked do not edit the sets or restart the timer.
        /// </summary>
        private bool _doluyor;
        /// <summary>
        /// Debounce timer: a recount happens only after 250 ms with no further edits.
        /// </summary>
        private readonly Timer _zaman;

        public UrunAdiKosulPenceresi(UrunAdiKelimeKurali.Kosul mevcut,
                                     List<UrunAdiKelimeKurali.OnizlemeUrunu> urunler,
                                     string baslik)
        {
            _urunlerVar = urunler != null;
            _urunler = urunler ?? new List<UrunAdiKelimeKurali.OnizlemeUrunu>();
            // The condition's category and brand lists are enumerated below, so this uses the
            // cleaned form rather than the raw argument.
            mevcut = UrunAdiKelimeKurali.KosulTemizle(mevcut);

            Text = baslik;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 700);
            MinimumSize = new Size(740, 540);
            Font = new Font("Microsoft Sans Serif", 9F);
            ShowInTaskbar = false;
            MinimizeBox = false;

            // Built before Kur, because ListeKutusu checks whether these lists are empty to decide
            // on a placeholder item.
            _kategoriler = SecenekleriKur(u => u.Bilgi.Kategori, mevcut.Kategoriler);
            _markalar = SecenekleriKur(u => u.Bilgi.Marka, mevcut.Markalar);

            // Seeds the selection sets with the same keys SecenekleriKur produces, so the matching
            // options appear checked on the first fill.
            foreach (string s in mevcut.Kategoriler) _seciliKategoriler.Add(UrunAdiKelimeKurali.KarsilastirmaAnahtari(s));
            foreach (string s in mevcut.Markalar) _seciliMarkalar.Add(UrunAdiKelimeKurali.KarsilastirmaAnahtari(s));

            _zaman = new Timer { Interval = 250 };
            // The tick stops the timer first, so it fires once per burst of edits. For example,
            // three keystrokes 100 ms apart give a single recount about 250 ms after the last one.
            _zaman.Tick += (s, e) =>
            {
                _zaman.Stop();
                SayaciGuncelle();
            };

            // Has to run before the text assignments below, because it creates the text boxes. The
            // assignments then raise TextChanged and start the timer, but the direct
            // SayaciGuncelle call shows the count at once.
            Kur();

            _txtIcerir.Text = mevcut.Icerir;
            _txtIcermez.Text = mevcut.Icermez;
            // FiyatYazi turns the stored decimal back into text so that FiyatCoz can parse it
            // again in KosulOlustur.
            _txtFiyatAz.Text = mevcut.FiyatEnAz.HasValue ? UrunAdiKelimeKurali.FiyatYazi(mevcut.FiyatEnAz.Value) : "";
            _txtFiyatCok.Text = mevcut.FiyatEnCok.HasValue ? UrunAdiKelimeKurali.FiyatYazi(mevcut.FiyatEnCok.Value) : "";

            ListeyiDoldur(_lstKategori, _kategoriler, _seciliKategoriler, "", _lblKatSecili);
            ListeyiDoldur(_lstMarka, _markalar, _seciliMarkalar, "", _lblMarkaSecili);
            SayaciGuncelle();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is created in code and is not in a components container, so it is disposed
            // here together with the form.
            if (disposing) _zaman.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Counts the products for each comparison key. The first spelling met, trimmed, becomes
        /// the display text. If "Kamp" appears twice and another spelling with the same key once,
        /// the result is one option "Kamp" with Adet 3.
        /// </summary>
        private List<Secenek> SecenekleriKur(Func<UrunAdiKelimeKurali.OnizlemeUrunu, string> sec, List<string> secili)
        {
            var say = new Dictionary<string, Secenek>(StringComparer.Ordinal);
            foreach (UrunAdiKelimeKurali.OnizlemeUrunu u in _urunler)
            {
                // A product with no Bilgi gives an empty value and is skipped, so it adds to no
                // option's count.
                string d = u.Bilgi != null ? sec(u) : "";
                if (string.IsNullOrWhiteSpace(d)) continue;
                string a = UrunAdiKelimeKurali.KarsilastirmaAnahtari(d);
                Secenek s;
                if (!say.TryGetValue(a, out s))
                {
                    s = new Secenek { Anahtar = a, Deger = d.Trim() };
                    say[a] = s;
                }
                s.Adet++;
            }

            // Kural eski bir listedeki değeri taşıyabilir; listede yok diye düşürmeyelim.
            foreach (string d in secili)
            {
                string a = UrunAdiKelimeKurali.KarsilastirmaAnahtari(d);
                // A selected value that no product has is kept as an option with Adet 0, using its
                // stored text untrimmed, so that opening and saving the dialog does not drop it.
                if (!say.ContainsKey(a)) say[a] = new Secenek { Anahtar = a, Deger = d, Adet = 0 };
            }

            // Sorts by display text with Turkish culture rules, ignoring case.
            var kar = StringComparer.Create(new CultureInfo("tr-TR"), true);
            return say.Values.OrderBy(x => x.Deger, kar).ToList();
        }

        private void Kur()
        {
            // --- En üst satır: panelin ne yaptığı ---
            var ana = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(10)
            };
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // bilgi
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // listeler
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // metin/fiyat
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // sayaç
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // düğmeler

            var bilgi = new Label
            {
                Text = "Boş bırakılan alan \"fark etmez\" demektir. Birden çok alan doldurulursa ürünün hepsine uyması gerekir. " +
                       "Hiçbir alan doldurulmazsa kural bütün ürünlere uygulanır (Tüm ürünler). " +
                       "Listelerde parantez içindeki sayı, o kategoride ya da markadaki ürün sayısıdır.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                UseMnemonic = false,
                Margin = new Padding(3, 0, 3, 8)
            };
            // Limits the label width to the panel width so the long hint wraps instead of widening
            // the form. The width never goes below 200 px.
            ana.SizeChanged += (s, e) => bilgi.MaximumSize = new Size(Math.Max(200, ana.ClientSize.Width - 30), 0);
            ana.Controls.Add(bilgi, 0, 0);

            // --- İki liste yan yana ---
            var izgara = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            izgara.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // The out parameters assign the list, search box and count-label fields that
            // ListeyiDoldur and Temizle use later.
            Control solKutu = ListeKutusu("Kategori (işaretlenmezse hepsi)", _kategoriler, _seciliKategoriler,
                                          out _lstKategori, out _txtKatAra, out _lblKatSecili);
            Control sagKutu = ListeKutusu("Marka (işaretlenmezse hepsi)", _markalar, _seciliMarkalar,
                                          out _lstMarka, out _txtMarkaAra, out _lblMarkaSecili);
            izgara.Controls.Add(solKutu, 0, 0);
            izgara.Controls.Add(sagKutu, 1, 0);
            ana.Controls.Add(izgara, 0, 1);

            // --- Ürün adı / fiyat kutuları ---
            var alanlar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 4,
                RowCount = 4,
                Margin = new Padding(0, 8, 0, 0)
            };
            alanlar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            alanlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            alanlar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            alanlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            for (int i = 0; i < 4; i++) alanlar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _txtIcerir = AlanKutusu();
            _txtIcermez = AlanKutusu();
            _txtFiyatAz = AlanKutusu();
            _txtFiyatCok = AlanKutusu();

            alanlar.Controls.Add(AlanEtiketi("Ad içerir:"), 0, 0);
            alanlar.Controls.Add(_txtIcerir, 1, 0);
            alanlar.SetColumnSpan(_txtIcerir, 3);

            alanlar.Controls.Add(AlanEtiketi("Ad içermez:"), 0, 1);
            alanlar.Controls.Add(_txtIcermez, 1, 1);
            alanlar.SetColumnSpan(_txtIcermez, 3);

            alanlar.Controls.Add(AlanEtiketi("Fiyat en az (TL):"), 0, 2);
            alanlar.Controls.Add(_txtFiyatAz, 1, 2);
            alanlar.Controls.Add(AlanEtiketi("Fiyat en çok (TL):"), 2, 2);
            alanlar.Controls.Add(_txtFiyatCok, 3, 2);

            var ipucu = new Label
            {
                Text = "Ad içerir / içermez: virgülle ayırarak birden çok yazabilirsiniz (ör. çadır, tente). " +
                       "İçerir: yazılanlardan biri adda geçiyorsa uyar. İçermez: hiçbiri adda geçmemeli. " +
                       "Kelimenin bir parçası da sayılır; büyük/küçük harf ve İ/ı farkı gözetilmez; ürünün asıl adına (ürün listesindeki ada) bakılır." +
                       Environment.NewLine +
                       "Fiyat: ürünün NormeRex'deki ALIŞ fiyatı (kâr eklenmeden, TL). Sınırlar dahildir; yalnız birini doldurabilirsiniz.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                UseMnemonic = false,
                Margin = new Padding(3, 4, 3, 0)
            };
            // Same wrapping trick as the top label, sized to the fields panel.
            alanlar.SizeChanged += (s, e) => ipucu.MaximumSize = new Size(Math.Max(200, alanlar.ClientSize.Width - 10), 0);
            alanlar.Controls.Add(ipucu, 0, 3);
            alanlar.SetColumnSpan(ipucu, 4);

            ana.Controls.Add(alanlar, 0, 2);

            // --- Sayaç ---
            _lblSayac = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold),
                Margin = new Padding(3, 10, 3, 4),
                UseMnemonic = false
            };
            ana.Controls.Add(_lblSayac, 0, 3);

            // --- Düğmeler ---
            var duglar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            var btnIptal = new Button
            {
                Text = "İptal",
                AutoSize = true,
                Padding = new Padding(12, 3, 12, 3),
                DialogResult = DialogResult.Cancel
            };
            // Tamam has no DialogResult, so a click does not close the form before validation.
            // Tamamla sets the result itself. İptal closes through DialogResult.Cancel, and as
            // CancelButton it also answers Esc.
            var btnTamam = new Button
            {
                Text = "Tamam",
                AutoSize = true,
                Padding = new Padding(12, 3, 12, 3)
            };
            btnTamam.Click += (s, e) => Tamamla();
            var btnTemizle = new Button
            {
                Text = "Koşulu temizle (Tüm ürünler)",
                AutoSize = true,
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(3, 3, 24, 3)
            };
            btnTemizle.Click += (s, e) => Temizle();
            // The flow runs right to left, so İptal ends up rightmost, then Tamam, then the clear
            // button on the left with a wider right margin.
            duglar.Controls.Add(btnIptal);
            duglar.Controls.Add(btnTamam);
            duglar.Controls.Add(btnTemizle);
            ana.Controls.Add(duglar, 0, 4);

            CancelButton = btnIptal;
            Controls.Add(ana);

            // The search boxes are not hooked here, because searching changes only which options
            // are shown, not the condition.
            foreach (TextBox t in new[] { _txtIcerir, _txtIcermez, _txtFiyatAz, _txtFiyatCok })
                t.TextChanged += (s, e) => SayaciTetikle();
        }

        private static Label AlanEtiketi(string metin)
        {
            return new Label
            {
                Text = metin,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 8, 3),
                UseMnemonic = false
            };
        }

        private static TextBox AlanKutusu()
        {
            return new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Microsoft Sans Serif", 9.75F),
                Margin = new Padding(3, 4, 3, 4),
                MaxLength = 400
            };
        }

        private Control ListeKutusu(string baslik, List<Secenek> hepsi, HashSet<string> secili,
                                    out CheckedListBox liste, out TextBox ara, out Label lblSecili)
        {
            var kutu = new GroupBox
            {
                Text = baslik,
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Margin = new Padding(3)
            };

            var ic = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3
            };
            ic.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ic.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ic.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ic.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblAra = new Label
            {
                Text = "Ara:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 4, 3)
            };
            var araKutu = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 3, 3, 3)
            };
            ic.Controls.Add(lblAra, 0, 0);
            ic.Controls.Add(araKutu, 1, 0);

            var lst = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false,
                HorizontalScrollbar = true,
                Margin = new Padding(3)
            };
            ic.Controls.Add(lst, 0, 1);
            ic.SetColumnSpan(lst, 2);

            var satir = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0)
            };
            var btnHepsi = new Button
            {
                Text = "Görünenleri işaretle",
                AutoSize = true,
                Padding = new Padding(6, 1, 6, 1)
            };
            var btnTemiz = new Button
            {
                Text = "Seçimi temizle",
                AutoSize = true,
                Padding = new Padding(6, 1, 6, 1)
            };
            var lbl = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(8, 8, 3, 0),
                UseMnemonic = false
            };
            satir.Controls.Add(btnHepsi);
            satir.Controls.Add(btnTemiz);
            satir.Controls.Add(lbl);
            ic.Controls.Add(satir, 0, 2);
            ic.SetColumnSpan(satir, 2);

            kutu.Controls.Add(ic);

            // With no options, a plain string placeholder is added. ListeyiDoldur returns early
            // for an empty list, so the placeholder is never cleared, and ItemCheck refuses to
            // check it because it is not a Secenek.
            if (hepsi.Count == 0)
            {
                // Seçilecek değer yok (ürünler okunamadı ya da tedarikçide bu alan boş).
                // Listenin neden boş olduğunu kullanıcıya bildir.
                lst.Items.Add(_urunlerVar ? "(bu tedarikçinin ürünlerinde değer yok)" : "(ürünler okunamadı)");
            }

            // ItemCheck fires before the state changes, so the new state is read from e.NewValue.
            // The handler updates only this list's set, which is shared by reference with the
            // form's field.
            lst.ItemCheck += (s, e) =>
            {
                if (_doluyor) return;
                Secenek sec = lst.Items[e.Index] as Secenek;
                if (sec == null) { e.NewValue = CheckState.Unchecked; return; }
                if (e.NewValue == CheckState.Checked) secili.Add(sec.Anahtar);
                else secili.Remove(sec.Anahtar);
                SeciliYaz(lbl, secili);
                SayaciTetikle();
            };
            araKutu.TextChanged += (s, e) => ListeyiDoldur(lst, hepsi, secili, araKutu.Text, lbl);
            // Marks only the items currently listed, that is, those passing the search filter. The
            // refill then moves them into the top group.
            btnHepsi.Click += (s, e) =>
            {
                foreach (object o in lst.Items)
                {
                    Secenek sec = o as Secenek;
                    if (sec != null) secili.Add(sec.Anahtar);
                }
                ListeyiDoldur(lst, hepsi, secili, araKutu.Text, lbl);
                SayaciTetikle();
            };
            // Clears only this list's selection. The other list and the text fields are left as
            // they are.
            btnTemiz.Click += (s, e) =>
            {
                secili.Clear();
                ListeyiDoldur(lst, hepsi, secili, araKutu.Text, lbl);
                SayaciTetikle();
            };

            liste = lst;
            ara = araKutu;
            lblSecili = lbl;
            return kutu;
        }

        private static void SeciliYaz(Label lbl, HashSet<string> secili)
        {
            // N0 formats the count with the current culture's group separator.
            lbl.Text = secili.Count == 0 ? "Seçim yok: hepsine uyar" : secili.Count.ToString("N0") + " seçili";
        }

        // Seçililer üstte toplu, her grup alfabetik. Arama metni iki grubu da süzer.
        private void ListeyiDoldur(CheckedListBox lst, List<Secenek> hepsi, HashSet<string> secili, string arama, Label lbl)
        {
            if (hepsi.Count == 0)
            {
                SeciliYaz(lbl, secili);
                return;
            }

            // The search text goes through the same key function as the options, so the ordinal
            // substring test compares key with key.
            string a = UrunAdiKelimeKurali.KarsilastirmaAnahtari(arama);
            _doluyor = true;
            lst.BeginUpdate();
            try
            {
                lst.Items.Clear();
                // The first pass adds only checked options and the second only unchecked ones.
                // Both keep the Turkish sort order of hepsi. With B checked and A, C unchecked,
                // the list shows B, A, C.
                foreach (bool sadeceSecililer in new[] { true, false })
                {
                    foreach (Secenek sec in hepsi)
                    {
                        bool isaretli = secili.Contains(sec.Anahtar);
                        if (isaretli != sadeceSecililer) continue;
                        if (a.Length > 0 && sec.Anahtar.IndexOf(a, StringComparison.Ordinal) < 0) continue;
                        int i = lst.Items.Add(sec);
                        // This raises ItemCheck, which the _doluyor flag set above ignores.
                        if (isaretli) lst.SetItemChecked(i, true);
                    }
                }
            }
            finally
            {
                lst.EndUpdate();
                _doluyor = false;
            }
            SeciliYaz(lbl, secili);
        }

        private void SayaciTetikle()
        {
            _zaman.Stop();
            _zaman.Start();
        }

        /// <summary>
        /// Builds the condition from the current controls and reports at most one error. Later
        /// checks overwrite earlier ones. With a minimum of -5 and a maximum of -10, both the order
        /// rule and the sign rule fail, and only "Fiyat eksi olamaz." is returned. A condition is
        /// built even when there is an error, so callers must check hata first.
        /// </summary>
        private Kosul KosulOlustur(out string hata)
        {
            hata = null;
            decimal? az = null, cok = null;
            if (!string.IsNullOrWhiteSpace(_txtFiyatAz.Text))
            {
                az = UrunAdiKelimeKurali.FiyatCoz(_txtFiyatAz.Text);
                // FiyatCoz returns null for text it cannot parse. Blank text skips parsing and
                // leaves the bound unset.
                if (az == null) hata = "En az fiyat sayı olmalı.";
            }
            if (!string.IsNullOrWhiteSpace(_txtFiyatCok.Text))
            {
                cok = UrunAdiKelimeKurali.FiyatCoz(_txtFiyatCok.Text);
                if (cok == null) hata = "En çok fiyat sayı olmalı.";
            }
            if (az.HasValue && cok.HasValue && az.Value > cok.Value)
                hata = "En az fiyat, en çok fiyattan büyük olamaz.";
            if ((az.HasValue && az.Value < 0) || (cok.HasValue && cok.Value < 0))
                hata = "Fiyat eksi olamaz.";

            Kosul k = new Kosul
            {
                Kategoriler = _kategoriler.Where(x => _seciliKategoriler.Contains(x.Anahtar)).Select(x => x.Deger).ToList(),
                Markalar = _markalar.Where(x => _seciliMarkalar.Contains(x.Anahtar)).Select(x => x.Deger).ToList(),
                Icerir = _txtIcerir.Text,
                Icermez = _txtIcermez.Text,
                FiyatEnAz = az,
                FiyatEnCok = cok
            };
            return UrunAdiKelimeKurali.KosulTemizle(k);
        }

        /// <summary>
        /// Shows either the first validation error, a notice that products could not be read, or
        /// the number of matching products.
        /// </summary>
        private void SayaciGuncelle()
        {
            string hata;
            Kosul k = KosulOlustur(out hata);
            if (hata != null)
            {
                _lblSayac.ForeColor = Color.Firebrick;
                _lblSayac.Text = hata;
                return;
            }
            if (!_urunlerVar)
            {
                _lblSayac.ForeColor = Color.Firebrick;
                _lblSayac.Text = "Ürünler okunamadı; uyan ürün sayısı gösterilemiyor.";
                return;
            }
            int toplam = 0, uyan = 0;
            foreach (UrunAdiKelimeKurali.OnizlemeUrunu u in _urunler)
            {
                // Products with a blank name are left out of both the total and the matching
                // count.
                if (string.IsNullOrWhiteSpace(u.Ad)) continue;
                toplam++;
                if (UrunAdiKelimeKurali.KosulUyar(k, u.Ad, u.Bilgi)) uyan++;
            }
            // Red when nothing matches, warning that the rule would have no effect.
            _lblSayac.ForeColor = uyan == 0 ? Color.Firebrick : Color.FromArgb(0, 90, 160);
            _lblSayac.Text = (k.Bos ? "Koşul yok: kural bütün ürünlere uygulanır. " : "") +
                             "Bu koşula uyan ürün: " + uyan.ToString("N0") + " / " + toplam.ToString("N0");
        }

        /// <summary>
        /// Clearing the search boxes fires their TextChanged refills. The explicit refills below
        /// are still needed when those boxes were already empty and no event fires.
        /// </summary>
        private void Temizle()
        {
            _seciliKategoriler.Clear();
            _seciliMarkalar.Clear();
            _txtKatAra.Text = "";
            _txtMarkaAra.Text = "";
            _txtIcerir.Text = "";
            _txtIcermez.Text = "";
            _txtFiyatAz.Text = "";
            _txtFiyatCok.Text = "";
            ListeyiDoldur(_lstKategori, _kategoriler, _seciliKategoriler, "", _lblKatSecili);
            ListeyiDoldur(_lstMarka, _markalar, _seciliMarkalar, "", _lblMarkaSecili);
            // Updates the counter at once. The text clears above have also restarted the timer,
            // which recounts once more later.
            SayaciGuncelle();
        }

        private void Tamamla()
        {
            string hata;
            // Validates again on OK rather than trusting the counter, since the timer may not have
            // fired after the last edit.
            Kosul k = KosulOlustur(out hata);
            if (hata != null)
            {
                MessageBox.Show(hata, "Koşul", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Sonuc = k;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// One checklist entry. The CheckedListBox shows ToString, and the ItemCheck handler and
        /// the Hepsi button read Anahtar from the item.
        /// </summary>
        private sealed class Secenek
        {
            public string Anahtar;
            public string Deger;
            public int Adet;
            public override string ToString()
            {
                // The count in brackets is the number of products with this value, for example
                // "Çadır  (12)". It is 0 for a kept value that no product has.
                return Deger + "  (" + Adet.ToString("N0") + ")";
            }
        }
    }
}
