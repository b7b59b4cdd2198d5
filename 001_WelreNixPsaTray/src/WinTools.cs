using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // ============================================================
    //  Startup apps — see & manage what launches at sign-in
    // ============================================================
    internal sealed class WinStartupForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button          refreshBtn;
        private readonly Label           statusLbl;
        private readonly Action<string>  onChange;
        private volatile bool            busy;

        // Read the live theme lazily.
        private static Color PageBg => TrayTheme.Bg;
        private static Color CardBg => TrayTheme.Surface;
        private static Color CardLine => TrayTheme.Line;
        private static Color Ink => TrayTheme.Ink;
        private static Color Muted => TrayTheme.Sub;

        public WinStartupForm(Action<string> changeLogger)
        {
            onChange = changeLogger;

            Text = Brand.Name + " · Startup items";
            FormBorderStyle = FormBorderStyle.Sizable;   // resizable window
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch {}
            ClientSize = new Size(Brand.S(580), Brand.S(560));          // DPI-scaled initial size
            MinimumSize = new Size(Brand.S(480), Brand.S(400));
            BackColor = PageBg;
            DoubleBuffered = true;

            // Headline (DPI-scaled position).
            Panel hero = new Panel { Size = new Size(Brand.S(440), Brand.S(30)),
                                     Location = new Point(Brand.S(20), Brand.S(14)),
                                     BackColor = PageBg };
            hero.Paint += delegate(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font heroFont = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush ink = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                    g.DrawString("What starts with your PC", heroFont, ink, 0, Brand.S(2));
            };
            Controls.Add(hero);

            statusLbl = new Label
            {
                AutoSize = true,
                ForeColor = Muted,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(Brand.S(22), Brand.S(46)),
                BackColor = Color.Transparent,
                Text = "Reading what starts with your PC…"
            };
            Controls.Add(statusLbl);

            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = PageBg,
                Location = new Point(Brand.S(16), Brand.S(72)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);

            refreshBtn = MakeButton("Refresh", true);
            refreshBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            refreshBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            refreshBtn.Click += delegate { Reload(); };
            Controls.Add(refreshBtn);

            // The first load waits for Shown so the window handle exists before the worker posts
            // back with BeginInvoke.
            Shown += delegate { Reload(); };
        }

        /// <summary>
        /// Colours are read from TrayTheme once, when the button is made, so a later theme change
        /// shows only on controls created afterwards.
        /// </summary>
        private Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(Brand.S(120), Brand.S(32)),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Cyan : Color.White) : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        // ---- load + render -----------------------------------
        private void Reload()
        {
            // Not re-entrant. The Shown handler, the Refresh button and a successful toggle can
            // all call this, and a call made while a load is running is dropped.
            if (busy) return;
            busy = true;
            refreshBtn.Enabled = false;
            statusLbl.Text = "Reading what starts with your PC…";
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();

            ThreadPool.QueueUserWorkItem(delegate
            {
                List<WinStartup.Item> items;
                try { items = WinStartup.List(); } catch { items = new List<WinStartup.Item>(); }

                try
                {
                    // If the form was closed before the scan finished, there is no handle to post
                    // to, so only busy is reset. The catch covers the form being disposed between
                    // this check and BeginInvoke.
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            int toggleable = 0, readonlyCount = 0;
                            bool haveUser = false, haveAll = false;
                            // Two passes, so every toggleable card comes before the read-only
                            // group whatever order WinStartup.List returns.
                            foreach (WinStartup.Item it in items)
                            {
                                if (it.Toggleable)
                                {
                                    if (!haveUser) { AddHeader("Startup apps — turn off what you don't need"); haveUser = true; }
                                    AddCard(it);
                                    toggleable++;
                                }
                            }
                            foreach (WinStartup.Item it in items)
                            {
                                if (!it.Toggleable)
                                {
                                    if (!haveAll) { AddHeader("Set up for all users (ask us to change these)"); haveAll = true; }
                                    AddReadonly(it);
                                    readonlyCount++;
                                }
                            }
                            // Only an empty list gets this header. Read-only items alone still
                            // produce the "No startup apps you can change" status.
                            if (toggleable == 0 && readonlyCount == 0)
                                AddHeader("Nothing extra starts with your PC — nice and lean.");

                            statusLbl.Text = toggleable == 0
                                ? "No startup apps you can change."
                                : toggleable + (toggleable == 1 ? " startup app. " : " startup apps. ") + "Turning some off can speed up login.";
                            refreshBtn.Enabled = true;
                            busy = false;
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        private void AddHeader(string text)
        {
            Label h = new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Muted,
                Margin = new Padding(Brand.S(2), Brand.S(6), 0, Brand.S(2)),
                BackColor = Color.Transparent
            };
            list.Controls.Add(h);
        }

        private void AddCard(WinStartup.Item it)
        {
            Panel card = new Panel
            {
                Width = list.ClientSize.Width - Brand.S(12),
                BackColor = CardBg,
                Margin = new Padding(0, 0, 0, Brand.S(8)),
                Padding = new Padding(Brand.S(10)),
                Height = Brand.S(54)
            };
            // A blue stripe marks an item that starts at sign-in and a grey one an item that is
            // turned off.
            Color stripe = it.Enabled ? Color.FromArgb(51, 102, 204) : Color.FromArgb(136, 136, 136);
            Panel accent = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = stripe };
            card.Controls.Add(accent);

            Label name = new Label
            {
                Text = it.Name,
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = it.Enabled ? Ink : Muted,
                Location = new Point(Brand.S(14), Brand.S(8)),
                BackColor = Color.Transparent
            };
            card.Controls.Add(name);

            Label cmd = new Label
            {
                Text = it.Enabled ? Shorten(it.Command) : "Turned off",
                AutoSize = false,
                Size = new Size(card.Width - Brand.S(140), Brand.S(16)),
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8f),
                ForeColor = Muted,
                Location = new Point(Brand.S(14), Brand.S(30)),
                BackColor = Color.Transparent
            };
            card.Controls.Add(cmd);

            Button toggle = MakeButton(it.Enabled ? "Turn off" : "Turn on", false);
            toggle.Width = Brand.S(90);
            toggle.Size = new Size(Brand.S(90), Brand.S(28));
            // Leaves a 12-pixel gap on the right of the 90-wide button, and the right anchor keeps
            // that gap if the card width changes.
            toggle.Location = new Point(card.Width - Brand.S(102), Brand.S(12));
            toggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            WinStartup.Item captured = it;
            toggle.Click += delegate { Toggle(captured, toggle); };
            card.Controls.Add(toggle);

            list.Controls.Add(card);
        }

        private void AddReadonly(WinStartup.Item it)
        {
            Label l = new Label
            {
                Text = "• " + it.Name,
                AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Muted,
                Margin = new Padding(Brand.S(4), 0, 0, Brand.S(2)),
                BackColor = Color.Transparent
            };
            list.Controls.Add(l);
        }

        private void Toggle(WinStartup.Item it, Button toggle)
        {
            toggle.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Registry or file work for the toggle runs on a pool thread. The button stays
                // disabled until the result is posted back.
                bool ok = it.Enabled ? WinStartup.Disable(it) : WinStartup.Enable(it);
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            // On success the whole list is rebuilt, which replaces this button, so
                            // it is only re-enabled when the change failed.
                            if (ok)
                            {
                                if (onChange != null)
                                    onChange((it.Enabled ? "Turned off " : "Turned on ") + it.Name + " at startup.");
                                Reload();
                            }
                            else
                            {
                                toggle.Enabled = true;
                                statusLbl.Text = "Couldn't change \"" + it.Name + "\" — it may be managed by your organisation.";
                            }
                        });
                }
                catch {}
            });
        }

        private static string Shorten(string s)
        {
            if (s == null) return "";
            // Quotes are trimmed only at the two ends, so a quoted executable path with arguments
            // keeps its inner quotes.
            s = s.Trim().Trim('"');
            // Strings longer than 70 characters are cut to 68 plus an ellipsis: a 75-character
            // command shows as 69 characters. Strings of 69 or 70 characters are left whole.
            return s.Length > 70 ? s.Substring(0, 68) + "…" : s;
        }
    }

    // ============================================================
    //  Free up space — reclaim disk
    // ============================================================
    internal static class FreeSpace
    {
        internal sealed class Category
        {
            public string Key = "", Name = "", Path = "", Detail = "";
            public long   Bytes;
            public bool   Clearable, NeedsAdmin;
        }

        /// <summary>Scan the known-safe cleanup categories and return them.</summary>
        public static List<Category> Scan()
        {
            List<Category> cats = new List<Category>();
            string temp = Path.GetTempPath();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            Add(cats, "temp",      "Temporary files",   temp, true, false, "Files apps leave behind and rebuild as needed.");
            Add(cats, "inetcache", "Browser & web cache",  Path.Combine(local, "Microsoft", "Windows", "INetCache"), true, false, "Cached web content.");
            Add(cats, "thumbs",    "Thumbnail cache",   Path.Combine(local, "Microsoft", "Windows", "Explorer"), true, false, "Explorer rebuilds these automatically.");
            Add(cats, "wer",       "Error reports",     Path.Combine(local, "Microsoft", "Windows", "WER"), true, false, "Old crash-report data.");
            // NeedsAdmin routes this folder to ClearWindowsUpdate instead of being deleted
            // in-process.
            Add(cats, "winupd",    "Windows Update cache", Path.Combine(winDir, "SoftwareDistribution", "Download"), true, true, "Already-installed update downloads (needs admin).");

            Category rb = new Category
            {
                Key = "recyclebin", Name = "Recycle Bin", Bytes = RecycleBinBytes(), Path = "",
                Clearable = true, NeedsAdmin = false, Detail = "Items you've already deleted."
            };
            if (rb.Bytes > 0) cats.Add(rb);

            // Downloads: surfaced for awareness, never auto-cleared (real user files).
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Clearable is false, so Clear skips it and Rescan leaves it out of the reclaim total;
            // it is listed only so the user sees its size.
            Add(cats, "downloads", "Downloads", downloads, false, false, "Shown for awareness — not cleared. Tidy it yourself if you like.");

            // Only categories with something in them are shown. The order of the Add calls above
            // is the order of the cards.
            cats.RemoveAll(delegate(Category c) { return c.Bytes <= 0; });
            return cats;
        }

        /// <summary>Clear the safe categories. Returns bytes freed (approximate).</summary>
        public static long Clear(out bool adminPending)
        {
            adminPending = false;
            long freed = 0;
            // Rescans rather than reusing the sizes on screen, so the freed total reflects what
            // was there just before deleting.
            foreach (Category c in Scan())
            {
                if (!c.Clearable) continue;
                // Admin-only categories are skipped here and only flagged, so this method never
                // raises a prompt itself.
                if (c.NeedsAdmin) { adminPending = true; continue; }   // needs UAC; handled separately
                // The Recycle Bin is counted as freed whenever the PowerShell call doesn't throw,
                // since its cmdlet runs with errors silenced.
                if (c.Key == "recyclebin") { if (EmptyRecycle()) freed += c.Bytes; continue; }
                // The category's full pre-delete size is counted once at least one entry was
                // removed, even if locked files stayed behind; this is why the total is
                // approximate.
                if (EmptyContents(c.Path)) freed += c.Bytes;
            }
            return freed;
        }

        /// <summary>Clear the Windows Update download cache — one elevated PowerShell prompt.</summary>
        public static string ClearWindowsUpdate()
        {
            string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download");
            // Stops the Windows Update service, removes the cache, restarts it.
            string inner =
                "$ErrorActionPreference='SilentlyContinue';" +
                "Stop-Service wuauserv -Force;" +
                "Remove-Item -Path '" + dl.Replace("'", "''") + "\\*' -Recurse -Force;" +
                "Start-Service wuauserv;";
            // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces; it also spares the script from command-line quoting.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(inner));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(
                    "powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + b64);
                // Verb "runas" only takes effect through the shell, so UseShellExecute has to stay
                // true for the elevation prompt to appear.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                    if (p != null) p.WaitForExit(120000);
                return "";
            }
            catch (Win32Exception we) { return we.NativeErrorCode == 1223 ? "cancelled" : we.Message; }
            catch (Exception ex)      { return ex.Message; }
        }

        private static void Add(List<Category> cats, string key, string name, string path, bool clearable, bool admin, string detail)
        {
            cats.Add(new Category { Key = key, Name = name, Bytes = DirBytes(path), Path = path, Clearable = clearable, NeedsAdmin = admin, Detail = detail });
        }

        private static long DirBytes(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return 0;
                long total = 0;
                // An exception while walking the tree, such as a denied subfolder, ends the whole
                // count with 0, and Scan then drops that category.
                foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                { try { total += new FileInfo(f).Length; } catch {} }
                return total;
            }
            catch { return 0; }
        }

        private static bool EmptyContents(string path)
        {
            // Returns true if any single file or folder was deleted. The folder itself is kept,
            // and items that fail, such as files in use, are skipped one by one.
            bool any = false;
            try
            {
                if (!Directory.Exists(path)) return false;
                foreach (string f in Directory.GetFiles(path)) { try { File.Delete(f); any = true; } catch {} }
                foreach (string d in Directory.GetDirectories(path)) { try { Directory.Delete(d, true); any = true; } catch {} }
            }
            catch { }
            return any;
        }

        private static long RecycleBinBytes()
        {
            try
            {
                // The script prints one number, the summed item sizes. Any output that doesn't
                // parse as a long gives 0, which hides the Recycle Bin card.
                string s = PcHealth.RunPs(
                    "$s=New-Object -ComObject Shell.Application; $b=$s.NameSpace(10); " +
                    "$t=0; foreach($i in $b.Items()){ $t += $i.Size }; $t");
                long n; return long.TryParse(s.Trim(), out n) ? n : 0;
            }
            catch { return 0; }
        }

        private static bool EmptyRecycle()
        {
            try { PcHealth.RunPs("Clear-RecycleBin -Force -ErrorAction SilentlyContinue"); return true; }
            catch { return false; }
        }

        public static string Gb(long bytes)
        {
            // Uses 1024-based units with a 1 GiB threshold. For example, 1,610,612,736 bytes gives
            // "1.5 GB" and 524,288,000 gives "500 MB"; under half a MiB rounds to "0 MB".
            return bytes >= 1024L*1024*1024 ? (bytes / (1024.0*1024*1024)).ToString("0.0") + " GB"
                                            : (bytes / (1024.0*1024)).ToString("0") + " MB";
        }
    }

    internal sealed class FreeSpaceForm : Form
    {
        private readonly FlowLayoutPanel list;
        private readonly Button          clearBtn, refreshBtn;
        private readonly Label           statusLbl;
        private readonly Action<string>  onCleared;
        private volatile bool            busy;
        private bool                     adminPending;

        // Read the live theme lazily.
        private static Color PageBg => TrayTheme.Bg;
        private static Color CardBg => TrayTheme.Surface;
        private static Color CardLine => TrayTheme.Line;
        private static Color Ink => TrayTheme.Ink;
        private static Color Muted => TrayTheme.Sub;

        public FreeSpaceForm(Action<string> clearedLogger)
        {
            onCleared = clearedLogger;

            Text = Brand.Name + " · Free up space";
            FormBorderStyle = FormBorderStyle.Sizable;   // resizable window
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true; MaximizeBox = true; ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch {}
            ClientSize = new Size(Brand.S(560), Brand.S(540));          // DPI-scaled initial size
            MinimumSize = new Size(Brand.S(460), Brand.S(380));
            BackColor = PageBg;
            DoubleBuffered = true;

            // Headline (DPI-scaled position).
            Panel hero = new Panel { Size = new Size(Brand.S(420), Brand.S(30)),
                                     Location = new Point(Brand.S(20), Brand.S(14)),
                                     BackColor = PageBg };
            hero.Paint += delegate(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font heroFont = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush ink = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : Ink))
                    g.DrawString("Free up space", heroFont, ink, 0, Brand.S(2));
            };
            Controls.Add(hero);

            statusLbl = new Label
            {
                AutoSize = true,
                ForeColor = Muted,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(Brand.S(22), Brand.S(46)),
                BackColor = Color.Transparent,
                Text = "Looking for space to free…"
            };
            Controls.Add(statusLbl);

            list = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = PageBg,
                Location = new Point(Brand.S(16), Brand.S(72)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(132)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(list);

            clearBtn = MakeButton("Clear safe items", true);
            clearBtn.Width = Brand.S(150);
            clearBtn.Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(48));
            clearBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            clearBtn.Click += delegate { ClearAction(); };
            Controls.Add(clearBtn);

            refreshBtn = MakeButton("Rescan", false);
            refreshBtn.Location = new Point(clearBtn.Right + Brand.S(8), ClientSize.Height - Brand.S(48));
            refreshBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            refreshBtn.Click += delegate { Rescan(); };
            Controls.Add(refreshBtn);

            Shown += delegate { Rescan(); };
        }

        private Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(Brand.S(120), Brand.S(32)),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : CardBg,
                ForeColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Cyan : Color.White) : (TrayTheme.IsCyber ? TrayTheme.Cyan : Ink),
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : CardLine), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        private void Rescan()
        {
            if (busy) return;
            busy = true;
            clearBtn.Enabled = false; refreshBtn.Enabled = false;
            statusLbl.Text = "Looking for space to free…";
            // Disposed, not only removed, so the old cards free their window handles.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();

            ThreadPool.QueueUserWorkItem(delegate
            {
                List<FreeSpace.Category> cats;
                try { cats = FreeSpace.Scan(); } catch { cats = new List<FreeSpace.Category>(); }

                try
                {
                    // Mirrors the startup form: a closed form skips the UI update but still clears
                    // busy, so a later Rescan isn't blocked.
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            long reclaim = 0;
                            adminPending = false;
                            foreach (FreeSpace.Category c in cats)
                            {
                                AddCard(c);
                                // Reclaim includes the admin-only Windows Update cache, so the
                                // figure shown can be larger than what Clear frees without
                                // elevation.
                                if (c.Clearable) reclaim += c.Bytes;
                                // Remembered for the confirmation text in ClearAction, which adds
                                // the administrator warning only when this is set.
                                if (c.NeedsAdmin && c.Bytes > 0) adminPending = true;
                            }
                            statusLbl.Text = reclaim == 0
                                ? "Nothing obvious to reclaim — you're already tidy."
                                : "About " + FreeSpace.Gb(reclaim) + " can be safely reclaimed.";
                            // Clearing is offered only when some clearable category has bytes.
                            clearBtn.Enabled = reclaim > 0;
                            refreshBtn.Enabled = true;
                            busy = false;
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        private void ClearAction()
        {
            // Checked before the dialog so the confirmation isn't shown while a scan or clear is
            // running; busy is set only after the user agrees.
            if (busy) return;
            DialogResult dr = BrandBox.Show(this,
                "Clear safe items and empty the Recycle Bin? This clears temporary files, caches and error reports (Windows rebuilds these). Your documents and Downloads aren't touched." +
                (adminPending ? "\r\n\r\nThe Windows Update cache needs an administrator prompt." : "") + "\r\n\r\nContinue?",
                Brand.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (dr != DialogResult.OK) return;

            busy = true;
            clearBtn.Enabled = false; refreshBtn.Enabled = false;
            statusLbl.Text = "Clearing…";

            ThreadPool.QueueUserWorkItem(delegate
            {
                bool pending;
                long freed = FreeSpace.Clear(out pending);
                // Runs after the unelevated pass, so the administrator prompt appears only once
                // the other categories are done; the bytes it removes are not counted in freed.
                if (pending) FreeSpace.ClearWindowsUpdate();

                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((MethodInvoker)delegate
                        {
                            busy = false;
                            string msg = "Freed about " + FreeSpace.Gb(freed) + ".";
                            statusLbl.Text = msg;
                            if (onCleared != null) onCleared(msg);
                            // busy must be cleared before this call, because Rescan returns at
                            // once while busy is set and the list would never be rebuilt.
                            Rescan();
                        });
                    else busy = false;
                }
                catch { busy = false; }
            });
        }

        private void AddCard(FreeSpace.Category c)
        {
            Panel card = new Panel
            {
                Width = list.ClientSize.Width - Brand.S(12),
                BackColor = CardBg,
                Margin = new Padding(0, 0, 0, Brand.S(8)),
                Padding = new Padding(Brand.S(10)),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            Color stripe = c.Clearable ? Color.FromArgb(46, 125, 50) : Color.FromArgb(136, 136, 136);
            Panel accent = new Panel { Width = Brand.S(4), Dock = DockStyle.Left, BackColor = stripe };
            card.Controls.Add(accent);

            Label name = new Label
            {
                Text = c.Name + (c.Clearable ? "" : "  (kept)"),
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Ink,
                Location = new Point(Brand.S(14), Brand.S(8)),
                BackColor = Color.Transparent
            };
            card.Controls.Add(name);

            Label size = new Label
            {
                Text = FreeSpace.Gb(c.Bytes),
                AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = c.Clearable ? stripe : Muted,
                Location = new Point(card.Width - Brand.S(100), Brand.S(8)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.Transparent
            };
            card.Controls.Add(size);

            Label detail = new Label
            {
                Text = c.Detail,
                AutoSize = true,
                MaximumSize = new Size(card.Width - Brand.S(30), 0),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Muted,
                Location = new Point(Brand.S(14), Brand.S(30)),
                BackColor = Color.Transparent
            };
            card.Controls.Add(detail);

            list.Controls.Add(card);
        }
    }

    // ============================================================
    //  Crash report — recent app crashes
    // ============================================================
    internal static class WinCrash
    {
        internal sealed class Entry
        {
            public DateTime When;
            public string   App = "", Kind = "crash";   // crash | hang
        }

        /// <summary>
        /// Event 1000 is an application error and 1002 an application hang. The query covers the
        /// last 30 days and at most 150 events, and writes lines of "name|yyyy-MM-dd HH:mm|kind"
        /// only when the first event property has a value.
        /// </summary>
        private const string Script =
            "$ErrorActionPreference='SilentlyContinue';" +
            "Get-WinEvent -FilterHashtable @{LogName='Application'; Id=1000,1002; StartTime=(Get-Date).AddDays(-30)} -MaxEvents 150 | " +
            "ForEach-Object { $k = if ($_.Id -eq 1002) {'hang'} else {'crash'}; $n = ''; try { $n = $_.Properties[0].Value } catch {}; " +
            "if ($n) { \"$n|$($_.TimeCreated.ToString('yyyy-MM-dd HH:mm'))|$k\" } }";

        /// <summary>Recent application crashes/hangs from the Windows event log, or null when PowerShell could not run. Safe to call off the UI thread.</summary>
        public static List<Entry> Recent()
        {
            List<Entry> list = new List<Entry>();
            string raw;
            try { raw = PcHealth.RunPs(Script); } catch { return null; }

            // Carriage returns are removed first so that both CRLF and LF output split into the
            // same lines.
            string[] lines = raw.Replace("\r", "").Split(new char[] { '\n' });
            foreach (string ln in lines)
            {
                string line = ln.Trim();
                if (line == "") continue;
                string[] fields = line.Split(new char[] { '|' });
                // Lines with fewer than three fields are dropped; any field beyond the third is
                // ignored.
                if (fields.Length < 3) continue;
                // If parsing fails, When stays DateTime.MinValue and the entry is still kept.
                DateTime when; DateTime.TryParse(fields[1], out when);
                list.Add(new Entry { App = CleanName(fields[0]), When = when, Kind = fields[2] });
            }
            return list;
        }

        private static string CleanName(string s)
        {
            s = (s ?? "").Trim();
            // The ".exe" check ignores case, but the original casing is kept: "Notepad.EXE"
            // becomes "Notepad".
            return s.ToLowerInvariant().EndsWith(".exe") ? s.Substring(0, s.Length - 4) : s;
        }
    }
}
