/*
 * Two menu-item click handlers start Çiçeksepeti store jobs from a configuration object held in
 * the clicked item's Tag. Each handler reads the store name, store id, supplier and API key from
 * that Tag. It then runs its job on a thread-pool thread and awaits it, so the job's synchronous
 * work stays off the UI thread. The first handler sends one supplier's products, and the second
 * runs a stock comparison for that supplier.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using ColumnHeader = System.Windows.Forms.ColumnHeader;
using ComboBox = System.Windows.Forms.ComboBox;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using CursorCs = System.Windows.Forms.Cursor;
using CursorsCs = System.Windows.Forms.Cursors;
using Image = System.Drawing.Image;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using ToolTip = System.Windows.Forms.ToolTip;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ===================== ÇİÇEKSEPETİ TEDARİKÇİ GÖNDER =====================
        /// <summary>
        /// Çiçeksepeti entegrasyon menüsünden bir tedarikçiyi hızlıca Çiçeksepeti'ye göndermek için kullanılır.
        /// </summary>
        private async void CiceksepetiTedarikciItem_Click(object sender, EventArgs e)
        {
            // Clicks from any other sender, or from an item with no Tag, return here without
            // starting a job.
            if (!(sender is ToolStripMenuItem item) || item.Tag == null)
                return;

            // Tag is bound dynamically, so it must expose MagazaAdi, MagazaId, Tedarikci and
            // ApiKey members, or a runtime binding exception is thrown when they are read.
            dynamic cfg = item.Tag;

            // The null-conditional call turns a null member value into a null string instead of
            // throwing.
            string magazaAdi = cfg.MagazaAdi?.ToString();
            string magazaId = cfg.MagazaId?.ToString();
            string tedarikci = cfg.Tedarikci?.ToString();
            string apiKey = cfg.ApiKey?.ToString();

            await Task.Run(() =>
                SendCiceksepetiProductsForTedarikciAsync(
                    magazaAdi,
                    magazaId,
                    tedarikci,
                    apiKey,
                    null,
                    null,
                    null
                )
            );
        }

        /// <summary>
        /// Runs the stock comparison for the single supplier named in the clicked item's Tag,
        /// reading the same four Tag members as the send handler.
        /// </summary>
        private async void CiceksepetiManuelStok_Click(object sender, EventArgs e)
        {
            if (!(sender is ToolStripMenuItem item) || item.Tag == null)
                return;

            dynamic cfg = item.Tag;

            string magazaAdi = cfg.MagazaAdi?.ToString();
            string magazaId = cfg.MagazaId?.ToString();
            string tedarikci = cfg.Tedarikci?.ToString();
            string apiKey = cfg.ApiKey?.ToString();

            // Task.Run unwraps the task returned by the async method, so the await ends only when
            // the whole comparison finishes.
            await Task.Run(() =>
                CsMagazayiKarsilastirmaliGuncelleAsync(
                    magazaAdi,
                    magazaId,
                    apiKey,
                    new List<string> { tedarikci },
                    KarsilastirmaTuru.Stok
                ));
        }
    }
}
