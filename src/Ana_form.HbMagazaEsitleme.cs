/*
 * Brings one Hepsiburada store's stock and prices in line with targets computed from local product
 * data. HbMagazayiEsitleAsync first reads the store's listings. It then builds a decision in one
 * of two ways: in memory (HbEsitlemeKarariEskiAsync) or through a SQLite comparison store
 * (HbEsitlemeKarariYalinAsync). Finally it hands that decision to HbKarariGonderAsync. On the
 * comparison path, one comparison runs per store at a time. Listings are written on a background
 * task while targets and variants are written on the main flow, then shared barcodes are resolved
 * and differences are read back into the decision. Targets are written in transactions of up to
 * 1000 rows, and variants are staged per supplier in chunks of 5000.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using FuzzySharp;
using Microsoft.Web.WebView2.Core;

namespace Opencart_Pazaryeri_Entegrasyonu
{
	public partial class Ana_form : Form
	{
		/// <summary>
		/// Returns the counts produced by HbKarariGonderAsync, or (0, 0, 0) when no listings were
		/// read or the decision was marked skipped. A blank tekTedarikci becomes null, which means
		/// every supplier; eskiYol picks the in-memory decision path.
		/// </summary>
		private async Task<Tuple<int, int, int>> HbMagazayiEsitleAsync(string magazaAdi, string merchantId, string servisAnahtari, CancellationToken ct, string tekTedarikci = null, bool stokGonder = true, bool fiyatGonder = true, StrongBox<long> kosuKutusu = null, bool eskiYol = false)
		{
			// Store key used by the database and the per-store lock dictionary: " Shop " and " 42"
			// give "[Shop, 42]". The decision methods build the same key the same way, so the
			// formats must stay identical.
			string magaza = "[" + magazaAdi.Trim() + ", " + merchantId.Trim() + "]";
			string tek = (string.IsNullOrWhiteSpace(tekTedarikci) ? null : tekTedarikci.Trim());
			HbEsitlemeKarari b;
			// Zero here means nothing can be compared, so the store is skipped before any decision
			// work is done.
			int okunan = await HbEnvanteriCekAsync(magazaAdi, merchantId, servisAnahtari, richTextBox1, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (okunan == 0)
			{
				UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][" + magazaAdi + "] Listing okunamadı; mağaza atlandı.\r\n");
				return Tuple.Create(0, 0, 0);
			}
			if (eskiYol)
			{
				b = await HbEsitlemeKarariEskiAsync(magazaAdi, merchantId, servisAnahtari, ct, tek, stokGonder, fiyatGonder).ConfigureAwait(continueOnCapturedContext: false);
			}
			else
			{
				HbEsitlemeKarari hbEsitlemeKarari = await HbEsitlemeKarariYalinAsync(magazaAdi, merchantId, servisAnahtari, ct, tek, stokGonder, fiyatGonder).ConfigureAwait(continueOnCapturedContext: false);
				b = hbEsitlemeKarari;
			}
			if (b.Atlandi)
			{
				return Tuple.Create(0, 0, 0);
			}
			return await HbKarariGonderAsync(magaza, magazaAdi, merchantId, servisAnahtari, ct, tek, stokGonder, fiyatGonder, kosuKutusu, okunan, b).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>
		/// Works entirely in memory: the stored inventory dictionary is matched against a map of
		/// our products limited to the SKUs the store already lists.
		/// </summary>
		private async Task<HbEsitlemeKarari> HbEsitlemeKarariEskiAsync(string magazaAdi, string merchantId, string servisAnahtari, CancellationToken ct, string tekTedarikci, bool stokGonder, bool fiyatGonder)
		{
			string magaza = "[" + magazaAdi.Trim() + ", " + merchantId.Trim() + "]";
			string tek = (string.IsNullOrWhiteSpace(tekTedarikci) ? null : tekTedarikci.Trim());
			HbEsitlemeKarari karar = new HbEsitlemeKarari();
			Dictionary<string, HepsiburadaEsitlemeDb.EnvanterSatiri> envanter = HepsiburadaEsitlemeDb.EnvanterSozlugu(magaza);
			HashSet<string> ilanSku = new HashSet<string>(envanter.Keys, HepsiburadaGrupKodu.SkuKarsilastirici);
			// The list is created and passed in only when a single supplier is requested; the
			// supplier checks below read candidates from it.
			List<HbBizimUrun> tumAdaylar = ((tek != null) ? new List<HbBizimUrun>() : null);
			Dictionary<string, HbBizimUrun> hedefler = await HbMagazaUrunHaritasiAsync(magazaAdi, merchantId, null, servisAnahtari, ilanSku, ct, null, tumAdaylar).ConfigureAwait(continueOnCapturedContext: false);
			karar.Hedefler = hedefler;
			HashSet<HbBizimUrun> hbSahibi = null;
			Dictionary<string, HashSet<string>> skuAdaylari = null;
			if (tek != null)
			{
				// When no candidate's trimmed supplier equals the filter (ignoring case), the
				// decision is marked skipped and nothing is sent for this store.
				if (!tumAdaylar.Any((HbBizimUrun a) => string.Equals((a.Tedarikci ?? "").Trim(), tek, StringComparison.OrdinalIgnoreCase)))
				{
					UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][" + magazaAdi + "] " + tek + " tedarikçisinin bu mağazada Hepsiburada için hesaplanan ürünü yok; gönderim yapılmadı.\r\n");
					karar.Atlandi = true;
					return karar;
				}
				// Targets whose chosen product is not one of the candidates are collected by SKU.
				// The filter supplier then owns such a SKU when any candidate with that SKU comes
				// from it.
				hbSahibi = new HashSet<HbBizimUrun>(tumAdaylar);
				HashSet<string> listedeYeni = new HashSet<string>(HepsiburadaGrupKodu.SkuKarsilastirici);
				foreach (KeyValuePair<string, HbBizimUrun> item in hedefler)
				{
					if (!hbSahibi.Contains(item.Value))
					{
						listedeYeni.Add(item.Key);
					}
				}
				skuAdaylari = new Dictionary<string, HashSet<string>>(HepsiburadaGrupKodu.SkuKarsilastirici);
				if (listedeYeni.Count > 0)
				{
					foreach (HbBizimUrun u in tumAdaylar)
					{
						if (!string.IsNullOrWhiteSpace(u.Sku) && listedeYeni.Contains(u.Sku))
						{
							if (!skuAdaylari.TryGetValue(u.Sku, out var liste))
							{
								skuAdaylari[u.Sku] = (liste = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
							}
							liste.Add((u.Tedarikci ?? "").Trim());
						}
					}
				}
			}
			List<KeyValuePair<string, int>> stokListesi = karar.StokListesi;
			List<KeyValuePair<string, decimal>> fiyatListesi = karar.FiyatListesi;
			int bagli = 0;
			int kilitliAtlanan = 0;
			int sifirlanacak = 0;
			int baskaTedarikci = 0;
			foreach (KeyValuePair<string, HepsiburadaEsitlemeDb.EnvanterSatiri> kvp in envanter)
			{
				ct.ThrowIfCancellationRequested();
				// Listings with no target are ignored completely and do not add to any counter.
				if (!hedefler.TryGetValue(kvp.Key, out var urun))
				{
					continue;
				}
				if (tek != null)
				{
					bool bize;
					// Ownership rule: a target that is itself a candidate belongs to its own
					// supplier; any other target belongs to the filter supplier only if that
					// supplier appears in the SKU's candidate list.
					if (hbSahibi.Contains(urun))
					{
						bize = string.Equals((urun.Tedarikci ?? "").Trim(), tek, StringComparison.OrdinalIgnoreCase);
					}
					else
					{
						bize = skuAdaylari.TryGetValue(kvp.Key, out var liste2) && liste2.Contains(tek);
					}
					if (!bize)
					{
						baskaTedarikci++;
						continue;
					}
				}
				bagli++;
				HepsiburadaEsitlemeDb.EnvanterSatiri satir = kvp.Value;
				// Locked, frozen or suspended rows are only counted here; they still go through
				// the stock and price checks below.
				if (satir.Kilitli || satir.Dondurulmus || satir.Askida)
				{
					kilitliAtlanan++;
				}
				if (urun.HedefStok <= 0)
				{
					sifirlanacak++;
				}
				// A stock entry is added when the stored stock is unknown or differs. For example,
				// stored 5 and target 3 adds (sku, 3); a target of 0 is sent the same way.
				if (stokGonder && (!satir.Stok.HasValue || satir.Stok.Value != urun.HedefStok))
				{
					stokListesi.Add(new KeyValuePair<string, int>(kvp.Key, urun.HedefStok));
				}
				// Price is sent only for in-stock targets with a positive price, and values are
				// compared after rounding to 2 decimals. Stored 99.99 and target 99.994 both round
				// to 99.99, so no update is made.
				if (fiyatGonder && urun.HedefStok > 0 && urun.HedefFiyat.HasValue && urun.HedefFiyat.Value > 0m && (!satir.SatisFiyati.HasValue || Math.Round(satir.SatisFiyati.Value, 2) != Math.Round(urun.HedefFiyat.Value, 2)))
				{
					fiyatListesi.Add(new KeyValuePair<string, decimal>(kvp.Key, urun.HedefFiyat.Value));
				}
			}
			karar.Bagli = bagli;
			karar.KilitliAtlanan = kilitliAtlanan;
			karar.Sifirlanacak = sifirlanacak;
			karar.BaskaTedarikci = baskaTedarikci;
			return karar;
		}

		/// <summary>
		/// Builds the decision in the SQLite comparison store instead of in memory; Hedefler starts
		/// as an empty dictionary that uses the SKU comparer.
		/// </summary>
		private async Task<HbEsitlemeKarari> HbEsitlemeKarariYalinAsync(string magazaAdi, string merchantId, string servisAnahtari, CancellationToken ct, string tekTedarikci, bool stokGonder, bool fiyatGonder)
		{
			string magaza = "[" + magazaAdi.Trim() + ", " + merchantId.Trim() + "]";
			string tek = (string.IsNullOrWhiteSpace(tekTedarikci) ? null : tekTedarikci.Trim());
			HbEsitlemeKarari karar = new HbEsitlemeKarari
			{
				Hedefler = new Dictionary<string, HbBizimUrun>(HepsiburadaGrupKodu.SkuKarsilastirici)
			};
			// One semaphore per store key. The zero-timeout try exists only to log that another
			// comparison is running; the second wait then blocks until it ends or ct is cancelled.
			SemaphoreSlim mlKilit = _hbKarsilastirmaKilitleri.GetOrAdd(magaza, (string _) => new SemaphoreSlim(1, 1));
			if (!(await mlKilit.WaitAsync(0).ConfigureAwait(continueOnCapturedContext: false)))
			{
				EsitlemeLog(null, "[HB][" + magazaAdi + "] Bu mağazanın başka bir karşılaştırması sürüyor; bitmesi bekleniyor...");
				await mlKilit.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			}
			// KarsilastirmaBirak is called only after KarsilastirmaHazirla has succeeded. Errors
			// from releasing are swallowed so that the semaphore is always released.
			bool hazir = false;
			try
			{
				HepsiburadaEsitlemeDb.KarsilastirmaHazirla();
				hazir = true;
				HepsiburadaEsitlemeDb.KarsilastirmaTemizle(magaza);
				// Listings are written on the thread pool while targets are written below on the
				// separate karsi connection.
				Task<int> ilanGorevi = Task.Run(() => HepsiburadaEsitlemeDb.KarsilastirmaIlanlariniYaz(magaza, ct));
				using (SQLiteConnection karsi = HepsiburadaEsitlemeDb.KarsilastirmaAc())
				{
					Tuple<bool, int> hedef;
					try
					{
						hedef = await HbHedefleriKarsilastirmayaYazAsync(karsi, magaza, tek, ct).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch
					{
						// On failure, the listing task is awaited (its own error ignored) before
						// the original exception is rethrown. This way the task has finished
						// before the finally block releases the store.
						try
						{
							await ilanGorevi.ConfigureAwait(continueOnCapturedContext: false);
						}
						catch
						{
						}
						throw;
					}
					await ilanGorevi.ConfigureAwait(continueOnCapturedContext: false);
					// Item1 reports whether any written target belonged to the filter supplier;
					// without one, the store is skipped after the listing task has completed.
					if (tek != null && !hedef.Item1)
					{
						if (hedef.Item2 > 0)
						{
							EsitlemeLog(null, "[HB][" + magazaAdi + "] Hedeflere " + hedef.Item2 + " varyant dahil.");
						}
						UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][" + magazaAdi + "] " + tek + " tedarikçisinin bu mağazada Hepsiburada için hesaplanan ürünü yok; gönderim yapılmadı.\r\n");
						karar.Atlandi = true;
						return karar;
					}
					// Shared barcodes are resolved before differences are read, so that
					// HbFarklariKarsilastirmadanOku sees the resolved data.
					await HbOrtakBarkodlariKarsilastirmadaCozAsync(karsi, magazaAdi, merchantId, magaza, servisAnahtari, tek, ct).ConfigureAwait(continueOnCapturedContext: false);
					if (hedef.Item2 > 0)
					{
						EsitlemeLog(null, "[HB][" + magazaAdi + "] Hedeflere " + hedef.Item2 + " varyant dahil.");
					}
					HbFarklariKarsilastirmadanOku(karsi, magaza, tek, stokGonder, fiyatGonder, karar, ct);
				}
				return karar;
			}
			finally
			{
				if (hazir)
				{
					try
					{
						HepsiburadaEsitlemeDb.KarsilastirmaBirak(magaza);
					}
					catch
					{
					}
				}
				mlKilit.Release();
			}
		}

		/// <summary>
		/// Writes every supplier's target rows into hb_hedef. It returns whether the filter
		/// supplier produced any row and how many variant targets were added.
		/// </summary>
		private async Task<Tuple<bool, int>> HbHedefleriKarsilastirmayaYazAsync(SQLiteConnection karsi, string magaza, string tek, CancellationToken ct)
		{
			bool tekVar = false;
			int varyantSayisi = 0;
			// sira keeps increasing across all batches and suppliers, so it records the global
			// insertion order.
			long sira = 0L;
			CultureInfo inv = CultureInfo.InvariantCulture;
			List<HbBizimUrun> bekleyen = new List<HbBizimUrun>(1000);
			using (SQLiteCommand ekle = new SQLiteCommand("\nINSERT INTO hb_hedef (magaza, sira, nkey, tedarikci, urun_kodu, sku, ad, hedef_stok, hedef_fiyat, varyant, ana_kod, varyant_barkodu)\nVALUES (@m, @s, @n, @t, @u, @k, @a, @hs, @hf, @v, @ak, @vb);", karsi))
			using (SQLiteCommand varyantBul = new SQLiteCommand("SELECT barkod, stok, fiyat FROM hb_varyant WHERE magaza = @m AND kod = @k ORDER BY sira;", karsi))
			using (SQLiteCommand yeniKodBulKomutu = new SQLiteCommand("SELECT yeni FROM hb_yenikod WHERE magaza = @m AND kod = @k;", karsi))
			{
				ekle.Parameters.Add("@m", DbType.String).Value = magaza;
				SQLiteParameter pS = ekle.Parameters.Add("@s", DbType.Int64);
				SQLiteParameter pN = ekle.Parameters.Add("@n", DbType.String);
				SQLiteParameter pT = ekle.Parameters.Add("@t", DbType.String);
				SQLiteParameter pU = ekle.Parameters.Add("@u", DbType.String);
				SQLiteParameter pK = ekle.Parameters.Add("@k", DbType.String);
				SQLiteParameter pA = ekle.Parameters.Add("@a", DbType.String);
				SQLiteParameter pHs = ekle.Parameters.Add("@hs", DbType.Int32);
				SQLiteParameter pHf = ekle.Parameters.Add("@hf", DbType.String);
				SQLiteParameter pV = ekle.Parameters.Add("@v", DbType.Int32);
				SQLiteParameter pAk = ekle.Parameters.Add("@ak", DbType.String);
				SQLiteParameter pVb = ekle.Parameters.Add("@vb", DbType.String);
				varyantBul.Parameters.Add("@m", DbType.String).Value = magaza;
				SQLiteParameter pVk = varyantBul.Parameters.Add("@k", DbType.String);
				yeniKodBulKomutu.Parameters.Add("@m", DbType.String).Value = magaza;
				SQLiteParameter pYk = yeniKodBulKomutu.Parameters.Add("@k", DbType.String);
				// Flushes the pending rows inside one transaction. The command's Transaction is
				// cleared afterwards so that later uses are not bound to a disposed transaction.
				Action yaz = delegate
				{
					if (bekleyen.Count != 0)
					{
						using (SQLiteTransaction tr = karsi.BeginTransaction())
						{
							ekle.Transaction = tr;
							foreach (HbBizimUrun item in bekleyen)
							{
								pS.Value = ++sira;
								pN.Value = HepsiburadaGrupKodu.Norm(item.Sku);
								pT.Value = item.Tedarikci ?? ((object)DBNull.Value);
								pU.Value = item.UrunKodu ?? ((object)DBNull.Value);
								pK.Value = item.Sku ?? ((object)DBNull.Value);
								pA.Value = item.Ad ?? ((object)DBNull.Value);
								pHs.Value = item.HedefStok;
								// The price is stored as an invariant-culture string, for example
								// 12.5m becomes "12.5" whatever the UI culture is.
								pHf.Value = (item.HedefFiyat.HasValue ? item.HedefFiyat.Value.ToString(inv) : (object)DBNull.Value);
								pV.Value = (item.Varyant ? 1 : 0);
								pAk.Value = item.AnaKod ?? ((object)DBNull.Value);
								pVb.Value = item.VaryantBarkodu ?? ((object)DBNull.Value);
								ekle.ExecuteNonQuery();
							}
							tr.Commit();
						}
						ekle.Transaction = null;
						bekleyen.Clear();
					}
				};
				// Candidates with a blank SKU are dropped before the supplier match is checked.
				// The buffer is flushed once it reaches 1000 rows.
				Action<HbBizimUrun> adayEkle = delegate(HbBizimUrun b)
				{
					if (!string.IsNullOrWhiteSpace(b.Sku))
					{
						if (tek != null && !tekVar && string.Equals((b.Tedarikci ?? "").Trim(), tek, StringComparison.OrdinalIgnoreCase))
						{
							tekVar = true;
						}
						bekleyen.Add(b);
						if (bekleyen.Count >= 1000)
						{
							yaz();
						}
					}
				};
				// Returns null when the code has no row or the stored value is NULL.
				Func<string, string> yeniKodBul = delegate(string kod)
				{
					pYk.Value = kod;
					object obj = yeniKodBulKomutu.ExecuteScalar();
					return (obj != null && obj != DBNull.Value) ? obj.ToString() : null;
				};
				List<string> tedarikciler = await HbHaritaTedarikcileriAsync(magaza, null).ConfigureAwait(continueOnCapturedContext: false);
				using (SQLiteConnection fiyatConn = new SQLiteConnection(HbOpencartBaglanti))
				{
					await fiyatConn.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
					foreach (string tedarikci in tedarikciler)
					{
						ct.ThrowIfCancellationRequested();
						HbKodAyari ayar = HbKodAyariniOku(magaza, tedarikci);
						int kritik = await HbKritikStokOkuAsync(magaza, tedarikci).ConfigureAwait(continueOnCapturedContext: false);
						HashSet<string> karaListe = HbKaraListeOku(magaza, tedarikci);
						// Replacement codes are staged and looked up only when the supplier's
						// setting has a RastgeleTip; otherwise HbSkuUretAkis gets a null lookup.
						bool yeniKullanilacak = !string.IsNullOrWhiteSpace(ayar.RastgeleTip);
						if (yeniKullanilacak)
						{
							HbYeniKodlariKarsilastirmayaYaz(karsi, magaza, tedarikci, ct);
						}
						// hb_varyant is rewritten for every supplier, because the method deletes
						// all of the store's rows first. It therefore holds only the current
						// supplier's variants while that supplier's products are read.
						int varyantAdedi = HbVaryantlariKarsilastirmayaYaz(karsi, magaza, tedarikci, ct);
						Func<HbUrun, Task<decimal?>> hedefFiyat = HbHedefFiyatHesaplayicisi(fiyatConn, magaza, tedarikci);
						Func<string, string> bul = (yeniKullanilacak ? yeniKodBul : null);
						Func<string, string> skuUret = (string k) => HbSkuUretAkis(k, ayar, bul);
						using (SQLiteConnection urunConn = new SQLiteConnection(HbOpencartBaglanti))
						{
							urunConn.Open();
							using (SQLiteCommand cmd = new SQLiteCommand(HbUrunSorgusu, urunConn))
							{
								cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
								using (SQLiteDataReader rdr = cmd.ExecuteReader())
								{
									while (rdr.Read())
									{
										HbUrun u = HbUrunSatiriOku(rdr, kritik, inv);
										if (u != null)
										{
											ct.ThrowIfCancellationRequested();
											// The per-product variant query is skipped when the
											// supplier has no staged variants.
											List<HbVaryant> varyantlarim = ((varyantAdedi > 0) ? HbKarsilastirmaVaryantlari(varyantBul, pVk, u.UrunKodu) : null);
											int onceki = varyantSayisi;
											int eklenen = await HbUrunHedefleriniUretAsync(u, tedarikci, ayar, kritik, karaListe, skuUret, varyantlarim, hedefFiyat, adayEkle).ConfigureAwait(continueOnCapturedContext: false);
											varyantSayisi = onceki + eklenen;
										}
									}
								}
							}
						}
					}
				}
				// Writes the last partial batch of fewer than 1000 rows that adayEkle left
				// pending.
				yaz();
			}
			return Tuple.Create(tekVar, varyantSayisi);
		}

		/// <summary>
		/// Returns null instead of an empty list when the product has no variants. The price column
		/// is parsed back from the invariant string written during staging.
		/// </summary>
		private static List<HbVaryant> HbKarsilastirmaVaryantlari(SQLiteCommand bul, SQLiteParameter kodParametresi, string urunKodu)
		{
			kodParametresi.Value = urunKodu ?? "";
			List<HbVaryant> sonuc = null;
			using (SQLiteDataReader r = bul.ExecuteReader())
			{
				while (r.Read())
				{
					if (sonuc == null)
					{
						sonuc = new List<HbVaryant>();
					}
					sonuc.Add(new HbVaryant
					{
						Barkod = HbMetin(r, 0),
						Stok = Convert.ToInt32(r.GetValue(1)),
						Fiyat = decimal.Parse(r.GetValue(2).ToString(), NumberStyles.Number, CultureInfo.InvariantCulture)
					});
				}
			}
			return sonuc;
		}

		/// <summary>
		/// Replaces the store's hb_varyant rows with those of one supplier and returns how many
		/// were inserted. Rows that HbVaryantSatiriOku rejects are neither counted nor inserted.
		/// </summary>
		private static int HbVaryantlariKarsilastirmayaYaz(SQLiteConnection karsi, string magaza, string tedarikci, CancellationToken ct)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			using (SQLiteCommand sil = new SQLiteCommand("DELETE FROM hb_varyant WHERE magaza = @m;", karsi))
			{
				sil.Parameters.AddWithValue("@m", magaza);
				sil.ExecuteNonQuery();
			}
			int sayi = 0;
			using (SQLiteConnection urunConn = new SQLiteConnection(HbOpencartBaglanti))
			{
				urunConn.Open();
				using (SQLiteCommand cmd = new SQLiteCommand(HbVaryantSorgusu, urunConn))
				using (SQLiteCommand ekle = new SQLiteCommand("INSERT INTO hb_varyant (magaza, kod, sira, barkod, stok, fiyat) VALUES (@m, @k, @s, @b, @st, @f);", karsi))
				{
					cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
					ekle.Parameters.Add("@m", DbType.String).Value = magaza;
					SQLiteParameter pK = ekle.Parameters.Add("@k", DbType.String);
					SQLiteParameter pS = ekle.Parameters.Add("@s", DbType.Int64);
					SQLiteParameter pB = ekle.Parameters.Add("@b", DbType.String);
					SQLiteParameter pSt = ekle.Parameters.Add("@st", DbType.Int32);
					SQLiteParameter pF = ekle.Parameters.Add("@f", DbType.String);
					// The transaction is handled manually so it can be replaced every 5000 rows.
					// Setting it to null before BeginTransaction keeps the finally block from
					// disposing it a second time.
					SQLiteTransaction tr = karsi.BeginTransaction();
					try
					{
						ekle.Transaction = tr;
						using (SQLiteDataReader r = cmd.ExecuteReader())
						{
							int dilim = 0;
							while (r.Read())
							{
								HbVaryant v = HbVaryantSatiriOku(r, inv, out var ana);
								if (v == null)
								{
									continue;
								}
								sayi++;
								pK.Value = ana;
								// sira follows the read order, so ORDER BY sira in the lookup
								// query returns variants in the order they were read.
								pS.Value = (long)sayi;
								pB.Value = v.Barkod ?? ((object)DBNull.Value);
								pSt.Value = v.Stok;
								pF.Value = v.Fiyat.ToString(inv);
								ekle.ExecuteNonQuery();
								if (++dilim >= 5000)
								{
									tr.Commit();
									tr.Dispose();
									tr = null;
									// Cancellation is checked only between committed chunks, so
									// rows committed before a cancellation remain in the table.
									ct.ThrowIfCancellationRequested();
									tr = karsi.BeginTransaction();
									ekle.Transaction = tr;
									dilim = 0;
								}
							}
						}
						tr.Commit();
					}
					finally
					{
						ekle.Transaction = null;
						tr?.Dispose();
					}
				}
			}
			return sayi;
		}
	}
}
