/*
 * Builds the Amazon submenu of the marketplaces context menu and routes its clicks to send,
 * stock/price and delete routines. EnsureAmazonMenu creates the fixed items once. Each time the
 * menu opens, AmazonMenuleriDoldurAsync rebuilds three submenus from a remote store list and each
 * store's supplier list. Every supplier item carries an anonymous object in its Tag with the store
 * name, store id and supplier, which the click handlers read back through dynamic. Tool windows
 * are kept in fields: a window is opened only if it is null or disposed, otherwise the existing
 * one is brought to the front.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;

using Microsoft.Web.WebView2.WinForms;

using MySql.Data.MySqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
	public partial class Ana_form : System.Windows.Forms.Form
	{
		// Amazon istekleri arası bekleme ve 429 sonrası tek beklemenin üst sınırı (ms).
		private const int AmazonIstekArasiMs = 350;

		/// <summary>
		/// 300000 ms equals five minutes.
		/// </summary>
		private const int Amazon429TavanMs = 300000;

		/// <summary>
		/// Queried with GlobalSettings.Token by LoadAmazonMagazalarAndTedarikcilerAsync, and
		/// fetched again for each of its three modes on every menu opening.
		/// </summary>
		private const string AmazonAboneliksizUrl = "https://marketplace-api.example/amazon/amazon_aboneligi_bitmemis_magazalar.php";

		/// <summary>
		/// Besides holding the root item, a non-null value tells EnsureAmazonMenu that the menu has
		/// already been built.
		/// </summary>
		private System.Windows.Forms.ToolStripMenuItem pzAmazonMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonMagazaEkleToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonUrunGonderToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonStokFiyatToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonTemizlikToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonTamStokFiyatToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonUrunBazliToolStripMenuItem;

		private System.Windows.Forms.ToolStripMenuItem amazonAyarlarToolStripMenuItem;

		private Amazon_ayarlar Amazon_ayarlar;

		// Tip özellikleri penceresi: tamamlanamayan kartların özellik düzenleme ekranı.
		private Amazon_urun_ozellik_duzenle Amazon_tip_ozellikleri;

		private Amazon_urun_bazli_eslestirme Amazon_urun_bazli_eslestirme;

		private Amazon_magaza_ekle Amazon_magaza_ekle;

		/// <summary>
		/// A form shown modelessly is disposed when it is closed, so the IsDisposed check makes the
		/// next click create a fresh window instead of touching a dead one.
		/// </summary>
		private void amazonTipOzellikToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			if (this.Amazon_tip_ozellikleri == null || this.Amazon_tip_ozellikleri.IsDisposed)
			{
				this.Amazon_tip_ozellikleri = new Amazon_urun_ozellik_duzenle();
				this.Amazon_tip_ozellikleri.Show();
			}
			else
			{
				this.Amazon_tip_ozellikleri.BringToFront();
			}
		}

		/// <summary>
		/// Same single-instance pattern as the type-properties window, applied to the settings
		/// form.
		/// </summary>
		private void amazonAyarlarToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			if (this.Amazon_ayarlar == null || this.Amazon_ayarlar.IsDisposed)
			{
				this.Amazon_ayarlar = new Amazon_ayarlar();
				this.Amazon_ayarlar.Show();
			}
			else
			{
				this.Amazon_ayarlar.BringToFront();
			}
		}

		/// <summary>
		/// Same single-instance pattern, applied to the product-based matching form.
		/// </summary>
		private void amazonUrunBazliToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			if (this.Amazon_urun_bazli_eslestirme == null || this.Amazon_urun_bazli_eslestirme.IsDisposed)
			{
				this.Amazon_urun_bazli_eslestirme = new Amazon_urun_bazli_eslestirme();
				this.Amazon_urun_bazli_eslestirme.Show();
			}
			else
			{
				this.Amazon_urun_bazli_eslestirme.BringToFront();
			}
		}

		/// <summary>
		/// Repeated calls return early, so the items and their handlers are added to the context
		/// menu only once. The send, stock/price and delete parents get no handlers here; their
		/// children are built when the dropdown opens.
		/// </summary>
		private void EnsureAmazonMenu()
		{
			if (pzAmazonMenuItem != null)
			{
				return;
			}
			amazonMagazaEkleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Mağaza Ekle / Görüntüle");
			amazonMagazaEkleToolStripMenuItem.Click += new System.EventHandler(amazonMagazaEkleToolStripMenuItem_Click);
			amazonUrunGonderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Amazon 'a Ürünleri Gönder (Manuel)");
			amazonStokFiyatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Stok Fiyat Güncelle (Manuel)");
			amazonTamStokFiyatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Tam Stok Fiyat Güncelleme (Manuel)");
			// The item stays disabled while the full run is awaited, which blocks a second click
			// from this item. A false result from AmazonTamBaslatAsync shows the already-running
			// warning. Exceptions are written to richTextBox1 with an [AMZ][TAM][ERR] prefix, and
			// finally re-enables the item in every case.
			amazonTamStokFiyatToolStripMenuItem.Click += new System.EventHandler(async delegate (object s2, System.EventArgs e2)
			{
				amazonTamStokFiyatToolStripMenuItem.Enabled = false;
				try
				{
					if (!(await AmazonTamBaslatAsync()))
					{
						TamZatenCalisiyorUyarisi("Amazon");
					}
				}
				catch (System.Exception ex)
				{
					UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM][ERR] " + ex.Message + "\n");
				}
				finally
				{
					amazonTamStokFiyatToolStripMenuItem.Enabled = true;
				}
			});
			amazonTemizlikToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Ürünleri Sil");
			amazonUrunBazliToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Yapay Zeka Destekli Ürün Bazlı Eşleştirme");
			amazonUrunBazliToolStripMenuItem.Click += new System.EventHandler(amazonUrunBazliToolStripMenuItem_Click);
			amazonAyarlarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem("Ayarlar");
			amazonAyarlarToolStripMenuItem.Click += new System.EventHandler(amazonAyarlarToolStripMenuItem_Click);
			pzAmazonMenuItem = new System.Windows.Forms.ToolStripMenuItem("Amazon");
			// Each click creates a new Amazon_surec_paneli bound to this form; unlike the tool
			// windows above, it is not reused.
			System.Windows.Forms.ToolStripMenuItem ts = new System.Windows.Forms.ToolStripMenuItem("★ Süreç Paneli");
			ts.Font = new System.Drawing.Font(ts.Font, System.Drawing.FontStyle.Bold);
			ts.Click += delegate (object s2, System.EventArgs e2)
			{
				Amazon_surec_paneli p = new Amazon_surec_paneli(this);
				p.Show();
			};
			pzAmazonMenuItem.DropDownItems.Add(ts);
			pzAmazonMenuItem.DropDownItems.Add(amazonMagazaEkleToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonUrunBazliToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonUrunGonderToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonStokFiyatToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonTamStokFiyatToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonTemizlikToolStripMenuItem);
			pzAmazonMenuItem.DropDownItems.Add(amazonAyarlarToolStripMenuItem);
			// The refresh is awaited inside the opening handler, so the three dynamic submenus are
			// filled only after the network calls return.
			pzAmazonMenuItem.DropDownOpening += new System.EventHandler(async delegate (object s, System.EventArgs e)
			{
				await AmazonMenuleriDoldurAsync();
			});
			contextMenuStripPazaryerleri.Items.Add(pzAmazonMenuItem);
		}

		/// <summary>
		/// Clears and refills the send, stock/price and delete submenus in that order, with modes
		/// 0, 1 and 2. Each mode fetches the store list again and looks up suppliers for every
		/// store. Any exception is swallowed, so submenus already refilled keep their items and a
		/// submenu cleared just before the failure stays empty.
		/// </summary>
		private async Task AmazonMenuleriDoldurAsync()
		{
			try
			{
				amazonUrunGonderToolStripMenuItem.DropDownItems.Clear();
				List<ToolStripMenuItem> gt1 = await LoadAmazonMagazalarAndTedarikcilerAsync(0);
				// A null or empty result, which includes a failed fetch, leaves a single disabled
				// "(Mağaza bulunamadı)" entry so the submenu is never blank.
				if (gt1 == null || gt1.Count == 0)
				{
					System.Windows.Forms.ToolStripMenuItem noShop = new System.Windows.Forms.ToolStripMenuItem("(Mağaza bulunamadı)");
					noShop.Enabled = false;
					amazonUrunGonderToolStripMenuItem.DropDownItems.Add(noShop);
				}
				else
				{
					for (int i = 0; i < gt1.Count; i++)
					{
						amazonUrunGonderToolStripMenuItem.DropDownItems.Add(gt1[i]);
					}
				}
				amazonStokFiyatToolStripMenuItem.DropDownItems.Clear();
				List<ToolStripMenuItem> gt2 = await LoadAmazonMagazalarAndTedarikcilerAsync(1);
				if (gt2 == null || gt2.Count == 0)
				{
					System.Windows.Forms.ToolStripMenuItem noShop2 = new System.Windows.Forms.ToolStripMenuItem("(Mağaza bulunamadı)");
					noShop2.Enabled = false;
					amazonStokFiyatToolStripMenuItem.DropDownItems.Add(noShop2);
				}
				else
				{
					for (int i = 0; i < gt2.Count; i++)
					{
						amazonStokFiyatToolStripMenuItem.DropDownItems.Add(gt2[i]);
					}
				}
				amazonTemizlikToolStripMenuItem.DropDownItems.Clear();
				List<ToolStripMenuItem> gt3 = await LoadAmazonMagazalarAndTedarikcilerAsync(2);
				if (gt3 == null || gt3.Count == 0)
				{
					System.Windows.Forms.ToolStripMenuItem noShop3 = new System.Windows.Forms.ToolStripMenuItem("(Mağaza bulunamadı)");
					noShop3.Enabled = false;
					amazonTemizlikToolStripMenuItem.DropDownItems.Add(noShop3);
				}
				else
				{
					for (int i = 0; i < gt3.Count; i++)
					{
						amazonTemizlikToolStripMenuItem.DropDownItems.Add(gt3[i]);
					}
				}
			}
			catch
			{
			}
		}

		private void amazonMagazaEkleToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			if (this.Amazon_magaza_ekle == null || this.Amazon_magaza_ekle.IsDisposed)
			{
				this.Amazon_magaza_ekle = new Amazon_magaza_ekle();
				this.Amazon_magaza_ekle.Show();
			}
			else
			{
				this.Amazon_magaza_ekle.BringToFront();
			}
		}

		/// <summary>
		/// mod picks the child layout: 0 makes supplier items that send products, 2 makes supplier
		/// items that delete, and any other value, such as 1, gives each supplier manual stock and
		/// manual price children. A failed or empty store fetch returns an empty list.
		/// </summary>
		private async Task<List<ToolStripMenuItem>> LoadAmazonMagazalarAndTedarikcilerAsync(int mod)
		{
			List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();
			JArray jArray = null;
			try
			{
				jArray = await FetchMagazalarAsync(AmazonAboneliksizUrl, GlobalSettings.Token);
			}
			catch
			{
				return itemsToAdd;
			}
			if (jArray == null || jArray.Count == 0)
			{
				return itemsToAdd;
			}
			foreach (JToken token in jArray)
			{
				string magazaAdi = ((token["magaza_adi"] != null) ? token["magaza_adi"].ToString() : null);
				string magazaId = ((token["magaza_id"] != null) ? token["magaza_id"].ToString() : null);
				// The store name and id are combined into the key passed to the supplier lookup
				// below.
				string magazaDb = FormatMagazaForDb(magazaAdi, magazaId);
				System.Windows.Forms.ToolStripMenuItem magazaItem = new System.Windows.Forms.ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");
				// The supplier list comes back as newline-separated text. Only lines that start
				// with three spaces, a dash and a space are treated as suppliers; Substring(5)
				// drops that five-character prefix, so "   - ABC " becomes "ABC" after Trim.
				string[] array = (await GetTedarikcilerListAsync(magazaDb)).Split(new char[1] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
				bool bulundu = false;
				for (int i = 0; i < array.Length; i++)
				{
					string text = array[i];
					if (text.StartsWith("   - "))
					{
						bulundu = true;
						string tds = text.Substring(5).Trim();
						// All handlers read this object back through dynamic by the member names
						// MagazaAdi, MagazaId and Tedarikci, so renaming a member here breaks
						// every handler at run time, not at compile time.
						var info = new { Pazaryeri = "Amazon", MagazaAdi = magazaAdi, MagazaId = magazaId, Tedarikci = tds };
						System.Windows.Forms.ToolStripMenuItem tedarikciItem = new System.Windows.Forms.ToolStripMenuItem("Tedarikçi: " + tds);
						if (mod == 0)
						{
							tedarikciItem.Tag = info;
							tedarikciItem.Click += new System.EventHandler(AmazonTedarikciItem_Click);
						}
						else if (mod == 2)
						{
							tedarikciItem.Tag = info;
							tedarikciItem.Click += new System.EventHandler(AmazonTemizlikTedarikci_Click);
						}
						else
						{
							System.Windows.Forms.ToolStripMenuItem manuelStok = new System.Windows.Forms.ToolStripMenuItem("Stok Güncelle (Manuel)");
							manuelStok.Tag = info;
							manuelStok.Click += new System.EventHandler(AmazonManuelStok_Click);
							System.Windows.Forms.ToolStripMenuItem manuelFiyat = new System.Windows.Forms.ToolStripMenuItem("Fiyat Güncelle (Manuel)");
							manuelFiyat.Tag = info;
							manuelFiyat.Click += new System.EventHandler(AmazonManuelFiyat_Click);
							tedarikciItem.DropDownItems.Add(manuelStok);
							tedarikciItem.DropDownItems.Add(manuelFiyat);
						}
						magazaItem.DropDownItems.Add(tedarikciItem);
					}
				}
				// A store with no supplier lines is still listed, with an info entry that has no
				// click handler.
				if (!bulundu)
				{
					System.Windows.Forms.ToolStripMenuItem noTed = new System.Windows.Forms.ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
					magazaItem.DropDownItems.Add(noTed);
				}
				itemsToAdd.Add(magazaItem);
			}
			return itemsToAdd;
		}

		/// <summary>
		/// Returns quietly when the sender is not a menu item or has no Tag. Task.Run moves the
		/// send off the UI thread so the form stays responsive while it runs.
		/// </summary>
		private async void AmazonTedarikciItem_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
			if (item?.Tag == null)
			{
				return;
			}
			dynamic info = item.Tag;
			string mAd = (string)info.MagazaAdi?.ToString();
			string mId = (string)info.MagazaId?.ToString();
			string tds = (string)info.Tedarikci?.ToString();
			// Task.Run with an async lambda unwraps the inner task, so the await lasts until the
			// whole send has finished.
			await Task.Run(() => SendAmazonProductsForTedarikciAsync(mAd, mId, tds));
		}

		private async void AmazonManuelStok_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
			if (item?.Tag == null)
			{
				return;
			}
			dynamic info = item.Tag;
			string mAd = (string)info.MagazaAdi?.ToString();
			string mId = (string)info.MagazaId?.ToString();
			string tds = (string)info.Tedarikci?.ToString();
			// stokMu set to true selects the stock update in the shared manual routine.
			await Task.Run(() => amazon_manuel_stok_fiyat_guncelleme(mAd, mId, tds, stokMu: true));
		}

		private async void AmazonManuelFiyat_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
			if (item?.Tag == null)
			{
				return;
			}
			dynamic info = item.Tag;
			string mAd = (string)info.MagazaAdi?.ToString();
			string mId = (string)info.MagazaId?.ToString();
			string tds = (string)info.Tedarikci?.ToString();
			// stokMu set to false selects the price update in the shared manual routine.
			await Task.Run(() => amazon_manuel_stok_fiyat_guncelleme(mAd, mId, tds, stokMu: false));
		}

		/// <summary>
		/// Unlike the other supplier handlers, the delete routine is awaited directly, without
		/// Task.Run, so it starts on the UI thread.
		/// </summary>
		private async void AmazonTemizlikTedarikci_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
			if (item?.Tag == null)
			{
				return;
			}
			dynamic info = item.Tag;
			await AmazonTedarikciTumunuSilAsync((string)info.MagazaAdi?.ToString(), (string)info.MagazaId?.ToString(), (string)info.Tedarikci?.ToString());
		}
	}
}
