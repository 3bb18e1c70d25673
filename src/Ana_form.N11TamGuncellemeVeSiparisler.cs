/*
 * Runs a stock and price update for every N11 store, one store after another, and handles clicks
 * that open marketplace order windows and a product matching window. The update reads each store
 * menu item's tagged sub-items to get credentials and supplier names. It then passes each store to
 * N11MagazayiKarsilastirmaliGuncelleAsync and writes progress to richTextBox1 through
 * UIThreadHelper. Each window handler first looks in Application.OpenForms for an open instance of
 * its form type. If one exists it is restored and focused; otherwise a new one is shown.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Opencart_Pazaryeri_Entegrasyonu

{
    public partial class Ana_form : Form
    {
		/// <summary>
		/// Stores run strictly in sequence because each store's update is awaited before the loop
		/// moves on. An exception from one store is caught and logged, so the remaining stores
		/// still run.
		/// </summary>
		async Task N11TamStokFiyatGuncellemeAsync()
		{
			UIThreadHelper.AppendTextSafe(richTextBox1, "\n[N11] Tüm mağazalar için KARŞILAŞTIRMALI stok/fiyat güncellemesi başlatılıyor (N11'deki ilanlar okunur, yalnız farklar gönderilir; mağazalar sırayla)...\n");

            var magazaListesi = await LoadN11MagazalarAndTedarikcilerForPriceStockAsync();
			// A null or empty store list logs an error and returns before any background work
			// starts.
			if (magazaListesi == null || magazaListesi.Count == 0)
			{
				UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][HATA] Güncellenecek mağaza veya tedarikçi bulunamadı.\n");
				return;
			}

			// The loop runs inside Task.Run so the awaiting UI thread stays free. Log writes
			// therefore go through UIThreadHelper.AppendTextSafe.
			await Task.Run(async () =>
			{

				foreach (var magazaItem in magazaListesi)
				{
					string magazaAdi = null, magazaId = null, appKey = null, appSecret = null;
					List<string> tedarikciListesi = new List<string>();

					// Each tagged sub-item adds one supplier name, but every tagged sub-item
					// overwrites the store name, id and keys, so the last one's values are used.
					// Example: sub-items with suppliers A and B give the list [A, B] and the
					// second sub-item's credentials.
					foreach (var subItem in magazaItem.DropDownItems)
					{
						if (subItem is ToolStripMenuItem menuToolItem && menuToolItem.Tag != null)
						{
							// The Tag is read through dynamic, so these members are resolved at
							// runtime and each must convert to string.
							dynamic tag = menuToolItem.Tag;
							magazaAdi = (string)tag.MagazaAdi;
							magazaId = (string)tag.MagazaId;
							appKey = (string)tag.AppKey;
							appSecret = (string)tag.AppSecret;

							string tedarikciAdi = (string)tag.Tedarikci;
							if (!string.IsNullOrWhiteSpace(tedarikciAdi))
								tedarikciListesi.Add(tedarikciAdi);
						}
					}

					// A store with no non-blank supplier is skipped without any log line.
					if (tedarikciListesi.Count == 0)
						continue;

					// Credentials are checked only after suppliers, so a store lacking both
					// produces no message.
					if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
					{
						UIThreadHelper.AppendTextSafe(richTextBox1, $"[N11][ATLANDI] {magazaAdi} API bilgileri eksik!\n");
						continue;
					}

					try
					{

						await N11MagazayiKarsilastirmaliGuncelleAsync(
							magazaAdi,
							magazaId,
							appKey,
							appSecret,
							tedarikciListesi
						);
					}
					catch (Exception ex)
					{
						UIThreadHelper.AppendTextSafe(richTextBox1, $"[N11][HATA] {magazaAdi} güncellenirken hata oluştu: {ex.Message}\n");
					}
				}

				// This message is written even when some stores were skipped or failed.
				UIThreadHelper.AppendTextSafe(richTextBox1, "\n[N11][BİTTİ] Tüm mağazalar için karşılaştırmalı stok/fiyat güncellemesi tamamlandı!\n");
			});
		}


		/// <summary>
		/// An already open menu is closed first and given 100 ms before it reopens at the picture
		/// box's lower-left corner (0, Height). Every exception is swallowed, so a click never
		/// surfaces an error.
		/// </summary>
		private async void pictureBox19_Click(object sender, EventArgs e)
		{
			try
			{
				if (contextMenuStrip8.Visible)
				{
					if (contextMenuStrip8.InvokeRequired)
						await Task.Run(() =>
						{
							return contextMenuStrip8.Invoke(new Action(() => contextMenuStrip8.Close()));
						});
					else
						contextMenuStrip8.Close();
					await Task.Delay(100);
				}

				if (contextMenuStrip8.InvokeRequired)
				{
					await Task.Run(() =>
					{
						return contextMenuStrip8.Invoke(new Action(() =>
						{
							try
							{
								contextMenuStrip8.Show(pictureBox19, new Point(0, pictureBox19.Height));
							}
							catch (Exception)
							{
							}
						}));
					});
				}
				else
				{
					try
					{
						contextMenuStrip8.Show(pictureBox19, new Point(0, pictureBox19.Height));
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Keeps a single Trendyol order window: an open one is restored from minimized and brought
		/// forward, otherwise a new one is shown. Unlike the other handlers, it does not call
		/// Activate.
		/// </summary>
		void trendyolToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var acikPencere = Application.OpenForms.OfType<TrendyolSiparisler>().FirstOrDefault();

			if (acikPencere != null)
			{

				if (acikPencere.WindowState == FormWindowState.Minimized)
					acikPencere.WindowState = FormWindowState.Normal;

				acikPencere.BringToFront();
				acikPencere.Focus();
			}
			else
			{
				var siparisForm = new TrendyolSiparisler();
				siparisForm.Show();
			}
		}

		void hepsiburadaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var acik = Application.OpenForms.OfType<HepsiburadaSiparisler>().FirstOrDefault();
			if (acik != null)
			{
				if (acik.WindowState == FormWindowState.Minimized)
					acik.WindowState = FormWindowState.Normal;

				acik.BringToFront();
				acik.Activate();
				acik.Focus();
			}
			else
			{
				var yeni = new HepsiburadaSiparisler();
				yeni.Show();
			}
		}
		/// <summary>
		/// This button and n11ToolStripMenuItem_Click share the same single N11Siparisler window.
		/// </summary>
		private void button6_Click(object sender, EventArgs e)
		{
			var acik = Application.OpenForms.OfType<N11Siparisler>().FirstOrDefault();
			if (acik != null)
			{
				if (acik.WindowState == FormWindowState.Minimized)
					acik.WindowState = FormWindowState.Normal;

				acik.BringToFront();
				acik.Activate();
				acik.Focus();
			}
			else
			{
				var yeni = new N11Siparisler();
				yeni.Show();
			}
		}
		void n11ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var acik = Application.OpenForms.OfType<N11Siparisler>().FirstOrDefault();
			if (acik != null)
			{
				if (acik.WindowState == FormWindowState.Minimized)
					acik.WindowState = FormWindowState.Normal;

				acik.BringToFront();
				acik.Activate();
				acik.Focus();
			}
			else
			{
				var yeni = new N11Siparisler();
				yeni.Show();
			}
		}
		void pazaramaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var acik = Application.OpenForms.OfType<PazaramaSiparisler>().FirstOrDefault();
			if (acik != null)
			{
				if (acik.WindowState == FormWindowState.Minimized)
					acik.WindowState = FormWindowState.Normal;

				acik.BringToFront();
				acik.Activate();
				acik.Focus();
			}
			else
			{
				var yeni = new PazaramaSiparisler();
				yeni.Show();
			}
		}
		void pttAVMToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var acik = Application.OpenForms.OfType<PttAvmSiparisler>().FirstOrDefault();
			if (acik != null)
			{
				if (acik.WindowState == FormWindowState.Minimized)
					acik.WindowState = FormWindowState.Normal;

				acik.BringToFront();
				acik.Activate();
				acik.Focus();
			}
			else
			{
				var yeni = new PttAvmSiparisler();
				yeni.Show();
			}
		}

		void ürünBazlıEşleştirmeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The IsDisposed check recreates the window after the user closes it, because closing
			// a non-modal form disposes it. An existing window is brought to front but not
			// restored from minimized.
			if (Trendyol_urun_bazli_eslestirmecs == null || Trendyol_urun_bazli_eslestirmecs.IsDisposed)
			{
				Trendyol_urun_bazli_eslestirmecs = new Trendyol_urun_bazli_eslestirmecs();
				Trendyol_urun_bazli_eslestirmecs.Show();
			}
			else
			{
				Trendyol_urun_bazli_eslestirmecs.BringToFront();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Designer components are released only on an explicit dispose, not during
			// finalization.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
