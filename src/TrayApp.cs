/*
 * Shows free memory as a whole number of GB in a redrawn tray icon, coloured by paused, low or
 * danger state. A five-second WinForms timer refreshes it on the UI thread and drains queued
 * engine notes into toasts and sounds. Engine signals may come from other threads, so they are
 * posted through the SynchronizationContext captured at construction. The menu opens the
 * dashboard, asks the engine to trim memory, toggles pause through SetConfig, or exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace RamGuard {

  public class TrayApp : ApplicationContext {
    private readonly Engine eng;
    private readonly WebServer web;
    private readonly ToolStripMenuItem pauseItem;
    private readonly ToolStripMenuItem openItem;
    private readonly ToolStripMenuItem trimItem;
    private readonly ToolStripMenuItem exitItem;
    private readonly ContextMenuStrip menu;
    private readonly Toast toast;
    private readonly SynchronizationContext ctx;
    private readonly NotifyIcon ni = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private IntPtr hIcon = IntPtr.Zero;
    private string lastKey = "";
    private string lastTip = "";

    public TrayApp(Engine e, WebServer w, bool open) {
      eng = e;
      web = w;
      toast = new Toast(() => OpenDash());
      // Captured on the constructing UI thread; if it is null, the engine's note, show and
      // language signals are dropped.
      ctx = SynchronizationContext.Current;
      eng.NoteSignal = () => { if (ctx != null) ctx.Post(_ => DrainNotes(), null); };
      eng.ShowSignal = () => { if (ctx != null) ctx.Post(_ => OpenDash(), null); };
      eng.LangSignal = () => { if (ctx != null) ctx.Post(_ => ApplyLang(), null); };

      menu = new ContextMenuStrip();
      openItem = new ToolStripMenuItem();
      openItem.Font = new Font(openItem.Font, FontStyle.Bold);
      openItem.Click += delegate { OpenDash(); };
      trimItem = new ToolStripMenuItem();
      trimItem.Click += delegate {
        // The trim request runs on the thread pool so the menu and message loop stay responsive
        // while the engine works.
        ThreadPool.QueueUserWorkItem(_ => {
          Dictionary<string, object> req = new Dictionary<string, object>();
          req["type"] = "trimAll";
          eng.Action(req);
        });
      };
      pauseItem = new ToolStripMenuItem();
      pauseItem.Click += delegate {
        Dictionary<string, object> req = new Dictionary<string, object>();
        // The toggle reads the current option; the checkmark is updated later by Tick, not here.
        req["paused"] = !eng.Options.paused;
        eng.SetConfig(req);
      };
      exitItem = new ToolStripMenuItem();
      // Hiding the icon first keeps a stale icon from staying in the tray after exit.
      exitItem.Click += delegate { ni.Visible = false; Application.Exit(); };
      ApplyLang();
      menu.Items.Add(openItem);
      menu.Items.Add(trimItem);
      menu.Items.Add(pauseItem);
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add(exitItem);
      ni.ContextMenuStrip = menu;
      ni.MouseClick += (s, ev) => { if (ev.Button == MouseButtons.Left) OpenDash(); };
      Tick();
      ni.Visible = true;
      timer.Interval = 5000;
      timer.Tick += delegate { Tick(); };
      timer.Start();
      if (open) OpenDash();
    }

    private void OpenDash() {
      AppWindow.Open(web.Port);
    }

    private void ApplyLang() {
      try {
        menu.RightToLeft = Utilities.IsEnglish ? RightToLeft.No : RightToLeft.Yes;
        openItem.Text = Utilities.Translate("فتح لوحة التحكم");
        trimItem.Text = Utilities.Translate("خفّف الذاكرة الآن");
        pauseItem.Text = Utilities.Translate("إيقاف مؤقت");
        exitItem.Text = Utilities.Translate("خروج");
        // Clearing lastTip makes the next Tick rewrite the tooltip in the new language.
        lastTip = "";
      } catch {}
    }

    private void DrainNotes() {
      try {
        string[] note;
        while ((note = eng.NextNote()) != null) {
          // A note is title, body and optional flags, defaulting to "1". A leading "t" shows it
          // even with notifications off, and a trailing "2" picks level 2: "t2" is forced at level
          // 2, while "1" shows at level 1 only if notify is on.
          string flags = note.Length > 2 ? note[2] : "1";
          bool forced = flags.StartsWith("t", StringComparison.Ordinal);
          if (forced || eng.Options.notify) {
            int level = flags.EndsWith("2", StringComparison.Ordinal) ? 2 : 1;
            toast.ShowNote(Utilities.Translate(note[0]), Utilities.Translate(note[1]), level);
            Sounds.Play(eng.Options.sound, level, eng.Options.soundVol);
          }
        }
      } catch {}
    }

    private void Tick() {
      try {
        float avail = eng.AvailGb;
        bool low = avail < eng.Options.thresholdGb;
        bool danger = avail < eng.Options.dangerGb;
        bool paused = eng.Options.paused;
        int gb = (int)Math.Floor(avail);
        // The icon is redrawn only when this key changes: 3.7 GB free gives gb 3, so moving to 3.2
        // GB keeps the icon while dropping to 2.9 GB redraws it.
        string key = gb + "|" + low + "|" + danger + "|" + paused;
        if (key != lastKey) {
          lastKey = key;
          using (Bitmap bmp = new Bitmap(32, 32))
          using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Paused outranks danger, which outranks low; otherwise the normal colour is used.
            Color col = paused ? Color.FromArgb(150, 150, 150) : danger ? Color.FromArgb(255, 93, 93) : low ? Color.FromArgb(255, 138, 61) : Color.FromArgb(255, 214, 10);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(14, 18, 15))) g.FillRectangle(bg, 0, 0, 32, 32);
            using (Pen pen = new Pen(col, 2f)) g.DrawRectangle(pen, 1, 1, 29, 29);
            // Clamped to two characters: 150 GB shows "99", and two digits get a smaller font.
            string text = gb > 99 ? "99" : gb < 0 ? "0" : gb.ToString(Utilities.Inv);
            using (Font font = new Font("Segoe UI", text.Length > 1 ? 19f : 22f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush fg = new SolidBrush(col))
            using (StringFormat sf = new StringFormat()) {
              sf.Alignment = StringAlignment.Center;
              sf.LineAlignment = StringAlignment.Center;
              g.DrawString(text, font, fg, new RectangleF(0f, 1f, 32f, 32f), sf);
            }
            // GetHicon makes an unmanaged handle; the old one is destroyed only after the new icon
            // is set, and hIcon keeps the current one.
            IntPtr h = bmp.GetHicon();
            ni.Icon = Icon.FromHandle(h);
            if (hIcon != IntPtr.Zero) Native.DestroyIcon(hIcon);
            hIcon = h;
          }
        }
        string tip = Utilities.Translate("حارس الرام — الفاضي " + avail.ToString("0.0", Utilities.Inv) + " GB" + (paused ? " (متوقف)" : ""));
        if (tip != lastTip) {
          lastTip = tip;
          // Cut to 63 characters, the length NotifyIcon.Text accepts.
          ni.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }
        if (pauseItem.Checked != paused) pauseItem.Checked = paused;
        // Draining on every tick also picks up notes whose signal was missed or dropped.
        DrainNotes();
      } catch {}
    }
  }
}
