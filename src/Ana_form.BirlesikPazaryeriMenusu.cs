/*
 * Builds the combined marketplaces dropdown once, shows it under its button, keeps one Pazarama
 * store form open at a time, and posts product-create JSON to Pazarama. Building the menu moves
 * each marketplace's context menu items into a submenu and makes opening that submenu run the
 * marketplace's button click handler. It then adds extra form-opening and full stock/price items
 * and appends the Amazon, Trendruum, all-marketplaces and guide entries. The Pazarama send gets a
 * token, posts once, and on 401 or 403 invalidates that token and retries a single time with a
 * fresh one.
 */
using Google.Apis.Drive.v3;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using File = System.IO.File;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Set to true before any item is moved or added, so later clicks of the menu button return
        /// at once instead of adding the items again.
        /// </summary>
        private bool _birlesikMenuKuruldu;

        // Birleşik pazaryeri menüsü bir kez kurulur
        private void EnsureBirlesikPazaryeriMenu()
        {
            if (_birlesikMenuKuruldu) return;
            _birlesikMenuKuruldu = true;

            // Her pazaryerinin kendi menüsündeki öğeler birleşik menüdeki ilgili alt menüye taşınır.
            Action<ToolStripMenuItem, ContextMenuStrip> kopyala = (hedef, kaynak) =>
            {
                // The items are first copied into a separate list because a ToolStripItem belongs
                // to only one strip; adding it to the submenu removes it from the source menu,
                // which would change kaynak.Items while it is being enumerated.
                var temp = new List<ToolStripItem>();
                foreach (ToolStripItem item in kaynak.Items) temp.Add(item);
                foreach (ToolStripItem item in temp) hedef.DropDownItems.Add(item);
            };
            // After each call the source context menu is left empty and its items live only in the
            // matching submenu.
            kopyala(pzTrendyolMenuItem, contextMenuStrip2);
            kopyala(pzHepsiburadaMenuItem, contextMenuStrip3);
            kopyala(pzPttavmMenuItem, contextMenuStrip5);
            kopyala(pzN11MenuItem, contextMenuStrip6);
            kopyala(pzPazaramaMenuItem, contextMenuStrip7);
            kopyala(pzIdefixMenuItem, contextMenuStripIdefix);
            kopyala(pzCiceksepetiMenuItem, contextMenuStripCiceksepeti);

            // Alt menü açılırken ilgili pazaryeri düğmesinin tıklama işlemi çalıştırılır
            pzTrendyolMenuItem.DropDownOpening += (s, e) => pictureBox2_Click(null, EventArgs.Empty);
            // Hepsiburada: pictureBox9_Click ile ayni.
            pzHepsiburadaMenuItem.DropDownOpening += (s, e) => pictureBox9_Click(null, EventArgs.Empty);
            // Pttavm: pictureBox12_Click ile ayni.
            pzPttavmMenuItem.DropDownOpening += (s, e) => pictureBox12_Click(null, EventArgs.Empty);
            // N11: pictureBox18_Click ile ayni.
            pzN11MenuItem.DropDownOpening += (s, e) => pictureBox18_Click(null, EventArgs.Empty);
            // Pazarama: pictureBox15_Click ile ayni.
            pzPazaramaMenuItem.DropDownOpening += (s, e) => pictureBox15_Click(null, EventArgs.Empty);
            // Idefix: btnIdefix_Click ile ayni.
            pzIdefixMenuItem.DropDownOpening += (s, e) => btnIdefix_Click(null, EventArgs.Empty);
            // ÇiçekSepeti: btnCiceksepeti_Click ile ayni.
            pzCiceksepetiMenuItem.DropDownOpening += (s, e) => btnCiceksepeti_Click(null, EventArgs.Empty);

            // N11: Marka Ayarları menu item'i (N11_marka_ayarlari formunu açar)
            var n11MarkaAyarItem = new ToolStripMenuItem("Marka Ayarları (Mağaza Bazlı)");
            // Each click creates and shows a new N11_marka_ayarlari window, so repeated clicks
            // open several windows.
            n11MarkaAyarItem.Click += (s2, e2) =>
            {
                var f = new N11_marka_ayarlari();
                f.Show();
            };
            pzN11MenuItem.DropDownItems.Add(n11MarkaAyarItem);

            // Idefix: Tam Stok Fiyat Guncelleme
            var idefixTamItem = new ToolStripMenuItem("Tam Stok Fiyat Güncelleme (Manuel)");
            idefixTamItem.Click += async (s2, e2) =>
            {
                // The item stays disabled while the run is awaited, so it cannot be started again
                // from this entry, and finally re-enables it whether the run succeeds, returns
                // false or throws.
                idefixTamItem.Enabled = false;
                try
                {
                    // A false result makes TamZatenCalisiyorUyarisi run with the marketplace name;
                    // any exception is written to richTextBox1 with a tagged prefix instead of
                    // reaching the event loop.
                    if (!await IdefixTamBaslatAsync()) TamZatenCalisiyorUyarisi("İdefix");
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[İDEFİX][TAM][ERR] " + ex.Message + "\n");
                }
                finally { idefixTamItem.Enabled = true; }
            };
            pzIdefixMenuItem.DropDownItems.Add(idefixTamItem);

            // Idefix: "Eşleşme Onayı" menü öğesi (Idefix_eslesme_onay formunu açar)
            var idefixEslesmeOnayItem = new ToolStripMenuItem("Eşleşme Onayı (Yapay Zeka Destekli)");
            idefixEslesmeOnayItem.Click += (s2, e2) =>
            {
                var f = new Idefix_eslesme_onay();
                f.Show();
            };
            pzIdefixMenuItem.DropDownItems.Add(idefixEslesmeOnayItem);

            // ÇiçekSepeti: Tam Stok Fiyat Guncelleme
            var ciceksepetiTamItem = new ToolStripMenuItem("Tam Stok Fiyat Güncelleme (Manuel)");
            ciceksepetiTamItem.Click += async (s2, e2) =>
            {
                // Same disable, await and re-enable pattern as the Idefix item, with its own log
                // prefix.
                ciceksepetiTamItem.Enabled = false;
                try
                {
                    if (!await CiceksepetiTamBaslatAsync()) TamZatenCalisiyorUyarisi("ÇiçekSepeti");
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[ÇS][TAM][ERR] " + ex.Message + "\n");
                }
                finally { ciceksepetiTamItem.Enabled = true; }
            };
            pzCiceksepetiMenuItem.DropDownItems.Add(ciceksepetiTamItem);

            // Amazon ve Trendruum menüleri
            EnsureAmazonMenu();
            // These appends come after all items that are already in the menu, so the final order
            // ends with Trendruum, a separator, the all-marketplaces item, a separator and the
            // guide item.
            EnsureTrendruumMenu();
            contextMenuStripPazaryerleri.Items.Add(pzTrendruumMenuItem);
            contextMenuStripPazaryerleri.Items.Add(new ToolStripSeparator());
            // Tüm pazaryerleri için tam stok + fiyat güncelleme öğesi
            contextMenuStripPazaryerleri.Items.Add(TumPazaryerleriTamMenuOgesi());
            contextMenuStripPazaryerleri.Items.Add(new ToolStripSeparator());
            // Altta: birleşik Pazaryerleri menüsü kılavuzu
            contextMenuStripPazaryerleri.Items.Add(KilavuzDugmesi.MenuOgesi("pazaryeri-menuleri"));
        }

        private void btnPazaryerleri_Click(object sender, EventArgs e)
        {
            try
            {
                EnsureBirlesikPazaryeriMenu();
                // An open menu is closed first, then shown at (0, button height), which places its
                // top-left corner at the button's bottom-left corner; any exception is swallowed
                // so the click never throws.
                if (contextMenuStripPazaryerleri.Visible) contextMenuStripPazaryerleri.Close();
                contextMenuStripPazaryerleri.Show(btnPazaryerleri, new Point(0, btnPazaryerleri.Height));
            }
            catch { }
        }

        private Pazarama_magaza_ekle Pazarama_magaza_ekle;

        // Pazarama mağaza ekleme formunu açar ya da öne getirir
        private void toolStripMenuItem24_Click(object sender, EventArgs e)
        {
            // A closed form is disposed, so a new one is created when the field is null or
            // disposed; otherwise the existing window is only brought to the front.
            if (Pazarama_magaza_ekle == null || Pazarama_magaza_ekle.IsDisposed)
            {
                Pazarama_magaza_ekle = new Pazarama_magaza_ekle();
                Pazarama_magaza_ekle.Show();
                return;
            }

            Pazarama_magaza_ekle.BringToFront();
        }

		private async Task<(bool ok, int status, string body)> TrySendCreateProductsToPazaramaAsync(string apiKey, string apiSecretKey, string json)
		{
			var token = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey).ConfigureAwait(false);
			// A failed post returns its status and body instead of throwing, which lets the status
			// checks below decide whether to retry.
			var r = await PostCreateOnceAsync("https://isortagimapi.pazarama.com/product/create", token, json).ConfigureAwait(false);

			if (r.ok) return r;

			// Only 401 and 403 cause a retry, and only one; the second attempt's result is
			// returned whatever it is, and any other failure status is returned unchanged.
			if (r.status == 401 || r.status == 403)
			{
				PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);

				var token2 = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey).ConfigureAwait(false);
				return await PostCreateOnceAsync("https://isortagimapi.pazarama.com/product/create", token2, json).ConfigureAwait(false);
			}

			return r;
		}
		
		private async Task<(bool ok, int status, string body)> PostCreateOnceAsync(string url, string accessToken, string json)
		{
			// The using block disposes the request, together with its content, after the response
			// body has been read.
			using (var req = new HttpRequestMessage(HttpMethod.Post, url))
			{
				req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
				req.Headers.Accept.Clear();
				req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

				req.Content = new StringContent(json, Encoding.UTF8, "application/json");

				// Because of ConfigureAwait(false) the code after each await may run off the UI
				// thread, so callers must marshal any control updates.
				var res = await _pzHttp.SendAsync(req).ConfigureAwait(false);
				var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
				// IsSuccessStatusCode is true only for 2xx; for example a 500 returns (false, 500,
				// body), while network failures from SendAsync propagate as exceptions.
				return (res.IsSuccessStatusCode, (int)res.StatusCode, body);
			}
		}
    }
}
