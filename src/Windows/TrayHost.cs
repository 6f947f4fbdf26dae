/*
 * Runs a hidden Win32 window on its own STA thread that owns a notification-area icon, its
 * right-click menu, a stack of popup notice cards and the common file dialogs. Other threads hand
 * work to that thread through a queue, which is drained when WM_INVOKE arrives, and Invoke blocks
 * the caller until the result comes back. Start must be called first. It waits until the window
 * and icon exist; an action posted before then only sits in the queue until a later Post wakes the
 * window. Menu picks, card buttons and card closes run their callbacks on thread-pool tasks, not
 * on the window thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DalneRix.Core;

namespace DalneRix.Windows;

internal sealed class TrayHost
{
    /// <summary>
    /// Callback message for the tray icon. Because version 4 is set, the low word of lParam carries
    /// the mouse or menu event.
    /// </summary>
    const uint WM_TRAY = 0x0401; // WM_USER+1
    /// <summary>
    /// Posted to the window only to make it drain _queue.
    /// </summary>
    const uint WM_INVOKE = 0x8001; // WM_APP+1
    /// <summary>
    /// Folder menu items get ID_FOLDERS + index (100 to 129 for up to 30 folders), so they cannot
    /// collide with IDs 1 to 3.
    /// </summary>
    const int ID_OPEN = 1, ID_SYNC = 2, ID_QUIT = 3, ID_FOLDERS = 100;
    const uint MFS_DEFAULT = 0x1000, TPM_BOTTOMALIGN = 0x0020, WS_TABSTOP = 0x00010000;
    const uint WM_MOUSEACTIVATE = 0x0021;

    private Thread _thread = null!;
    private IntPtr _hwnd, _iconOk, _iconWarn, _iconErr, _iconBig;
    /// <summary>
    /// The window classes keep only raw function pointers, so these fields hold the delegates to
    /// stop the garbage collector from freeing them.
    /// </summary>
    private static Native.WndProc _trayProc = null!, _toastProc = null!;
    /// <summary>
    /// Registered message ID that Explorer broadcasts when the taskbar is recreated. On receipt the
    /// icon is added again.
    /// </summary>
    private uint _taskbarCreated;
    /// <summary>
    /// Set only when NIM_ADD succeeded, so RemoveTray deletes only an icon that exists.
    /// </summary>
    private bool _trayAdded;
    private readonly string _dir;
    private readonly ConcurrentQueue<Action> _queue = new();
    /// <summary>
    /// Set by Loop once the window and tray icon exist. Start waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();

    // Zustand für den Tooltip
    private NoticeLevel _level = NoticeLevel.Ok;
    private string _tip = "DALNOZO-Transfer";

    // Hinweisfenster
    private const int ID_CLOSE = 50, ID_BTN = 60, TIMER_CLOSE = 7;
    /// <summary>
    /// Ordered oldest first. Index 0 is dropped when a fifth card arrives, and Relayout stacks from
    /// the end.
    /// </summary>
    private readonly List<Toast> _toasts = new();
    /// <summary>
    /// System DPI divided by 96. For example, 144 DPI gives 1.5.
    /// </summary>
    private float _scale = 1f;
    private IntPtr _fontTitle, _fontText, _fontButton;
    private IntPtr _brushWhite, _brushDark;
    /// <summary>
    /// Written from other threads. "dark" and "light" force a theme; any other value follows the
    /// Windows app setting.
    /// </summary>
    public volatile string Theme = "system";

    /// <summary>
    /// Used once per card at creation time. A missing key, a non-integer value or any exception
    /// counts as light; only a value of 0 means dark.
    /// </summary>
    private bool IsDark()
    {
        if (Theme == "dark") return true;
        if (Theme == "light") return false;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    public Action? OnOpen { get; set; }          // Klick oder „DALNOZO-Transfer öffnen“
    public Action? OnSync { get; set; }          // „Jetzt abgleichen“
    public Action? OnQuit { get; set; }          // „Beenden“

    /// <summary>Aktuell übergebene Ordner für die Sprungliste des Rechtsklick-Menüs.</summary>
    public Func<IReadOnlyList<(string Name, Action Open)>>? FolderMenu { get; set; }

    public TrayHost(string exeDir) => _dir = exeDir;

    /// <summary>Startet die Win32-Schleife in einem eigenen STA-Thread.</summary>
    public void Start()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "DALNOZO-Fenster" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Returns after at most 10 seconds even if the thread is not ready. _hwnd may then still
        // be zero, and Post will only queue.
        _ready.Wait(10_000);
    }

    public void Post(Action a)
    {
        _queue.Enqueue(a);
        // With no window yet, the action stays queued until a later Post sends WM_INVOKE.
        if (_hwnd != IntPtr.Zero) Native.PostMessageW(_hwnd, WM_INVOKE, IntPtr.Zero, IntPtr.Zero);
    }

    public T Invoke<T>(Func<T> f)
    {
        // On the window thread, running f directly avoids waiting on a queue that only this thread
        // can drain.
        if (Thread.CurrentThread == _thread) return f();
        var tcs = new TaskCompletionSource<T>();
        Post(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        // Blocks the caller until the window thread has run f. An exception thrown by f is
        // rethrown here.
        return tcs.Task.GetAwaiter().GetResult();
    }

    // MARK: - Win32-Schleife

    private void Loop()
    {
        // Failure is ignored and the process keeps its current DPI mode.
        try { Native.SetProcessDpiAwarenessContext(Native.DPI_PER_MONITOR_V2); } catch { }
        try { _scale = Native.GetDpiForSystem() / 96f; } catch { _scale = 1f; }
        var hInst = Native.GetModuleHandleW(null);
        // Stored in the static fields before their function pointers are taken, so they stay alive
        // as long as the class is registered.
        _trayProc = TrayWndProc;
        _toastProc = ToastWndProc;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_trayProc),
            hInstance = hInst,
            lpszClassName = "DalneRixTray"
        };
        Native.RegisterClassExW(ref wc);

        var tc = new Native.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_toastProc),
            hInstance = hInst,
            lpszClassName = "DalneRixHinweis",
            hCursor = Native.LoadCursorW(IntPtr.Zero, (IntPtr)32512),           // IDC_ARROW
            hbrBackground = Native.CreateSolidBrush(Native.RGB(255, 255, 255))
        };
        Native.RegisterClassExW(ref tc);

        // Never shown and zero-sized. As a top-level window it still receives the TaskbarCreated
        // broadcast, tray callbacks and WM_INVOKE.
        _hwnd = Native.CreateWindowExW(0, "DalneRixTray", "DALNOZO-Transfer", 0,
            0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, hInst, IntPtr.Zero);
        _taskbarCreated = Native.RegisterWindowMessageW("TaskbarCreated");

        // Icons: Zustand + Größe des Tray-Bereichs je nach DPI.
        int sm = Native.GetSystemMetrics(49); // SM_CXSMICON
        // A missing file gives a zero handle, and the tray then shows no image for that state.
        _iconOk = LoadIcon("dalnozo.ico", sm);
        _iconWarn = LoadIcon("dalnozo-warn.ico", sm);
        _iconErr = LoadIcon("dalnozo-err.ico", sm);
        // Larger copy drawn in the cards. It is 24 px scaled, for example 36 px at 1.5.
        _iconBig = LoadIcon("dalnozo.ico", S(24));

        const int CLEARTYPE_QUALITY = 5;
        // A negative height asks GDI for the character height rather than the cell height, scaled
        // like the rest of the layout.
        _fontTitle = Native.CreateFontW(-S(14), 0, 0, 0, Native.FW_SEMIBOLD, 0, 0, 0, Native.DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
        _fontText = Native.CreateFontW(-S(13), 0, 0, 0, Native.FW_NORMAL, 0, 0, 0, Native.DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
        _fontButton = Native.CreateFontW(-S(13), 0, 0, 0, Native.FW_NORMAL, 0, 0, 0, Native.DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
        _brushWhite = Native.CreateSolidBrush(Native.RGB(255, 255, 255));
        _brushDark = Native.CreateSolidBrush(Native.RGB(43, 43, 43));

        AddTray();
        // Signalled only after AddTray, so Start returns with the icon already requested.
        _ready.Set();

        // GetMessageW returns 0 for the WM_QUIT posted by Quit and -1 on error. Both end the loop.
        while (Native.GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessageW(ref msg);
        }
        // After Quit this does nothing, since Quit already cleared _trayAdded.
        RemoveTray();
    }

    /// <summary>
    /// Rounds to the nearest pixel. For example, S(16) is 24 at scale 1.5 and 20 at 1.25.
    /// </summary>
    private int S(int px) => (int)Math.Round(px * _scale);

    private IntPtr LoadIcon(string file, int size)
    {
        string p = Path.Combine(_dir, file);
        if (!File.Exists(p)) return IntPtr.Zero;
        return Native.LoadImageW(IntPtr.Zero, p, Native.IMAGE_ICON, size, size,
            Native.LR_LOADFROMFILE | Native.LR_DEFAULTCOLOR);
    }

    /// <summary>
    /// Each call builds a fresh struct from the current _level and _tip. hWnd together with uID 1
    /// identifies the single icon.
    /// </summary>
    private Native.NOTIFYICONDATAW Data(uint flags)
    {
        var d = new Native.NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONDATAW>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = WM_TRAY,
            hIcon = _level == NoticeLevel.Error ? _iconErr : _level == NoticeLevel.Warn ? _iconWarn : _iconOk
        };
        // The standard tip buffer holds 128 characters including the terminator, so longer tips
        // are cut to 127.
        d.szTip = _tip.Length > 127 ? _tip[..127] : _tip;
        d.szInfo = "";
        d.szInfoTitle = "";
        return d;
    }

    private void AddTray()
    {
        var d = Data(Native.NIF_ICON | Native.NIF_MESSAGE | Native.NIF_TIP | Native.NIF_SHOWTIP);
        _trayAdded = Native.Shell_NotifyIconW(Native.NIM_ADD, ref d);
        // Version 4 makes the shell send WM_CONTEXTMENU and put the event in the low word of
        // lParam, which TrayWndProc relies on.
        d.uVersion = Native.NOTIFYICON_VERSION_4;
        Native.Shell_NotifyIconW(Native.NIM_SETVERSION, ref d);
    }

    private void RemoveTray()
    {
        if (!_trayAdded) return;
        var d = Data(0);
        Native.Shell_NotifyIconW(Native.NIM_DELETE, ref d);
        _trayAdded = false;
    }

    public void SetState(NoticeLevel level, string tip) => Post(() =>
    {
        // An unchanged level and tip skip the shell call entirely.
        if (_level == level && _tip == tip) return;
        _level = level;
        _tip = tip;
        var d = Data(Native.NIF_ICON | Native.NIF_TIP | Native.NIF_SHOWTIP);
        // If the modify fails, the icon is added again with the new state.
        if (!Native.Shell_NotifyIconW(Native.NIM_MODIFY, ref d)) AddTray();
    });

    /// <summary>
    /// Removes the icon first, then posts WM_QUIT, which ends Loop.
    /// </summary>
    public void Quit() => Post(() => { RemoveTray(); Native.PostQuitMessage(0); });

    private IntPtr TrayWndProc(IntPtr h, uint msg, IntPtr w, IntPtr l)
    {
        if (msg == WM_INVOKE)
        {
            // Drains every queued action in one pass. Each exception is swallowed so the rest
            // still run and nothing escapes into the message loop.
            while (_queue.TryDequeue(out var a))
            {
                try { a(); } catch { }
            }
            return IntPtr.Zero;
        }
        // RegisterWindowMessageW returns 0 on failure. Without the non-zero check, message 0 would
        // be taken for TaskbarCreated.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            _trayAdded = false;
            AddTray();
            return IntPtr.Zero;
        }
        if (msg == WM_TRAY)
        {
            // Low word of lParam is the mouse event; the high word holds the icon ID.
            uint ev = (uint)(l.ToInt64() & 0xFFFF);
            if (ev == Native.WM_LBUTTONDBLCLK || ev == Native.WM_LBUTTONUP)
            {
                _ = Task.Run(() => OnOpen?.Invoke());
                return IntPtr.Zero;
            }
            // Right click and keyboard activation both open the menu.
            if (ev == Native.WM_RBUTTONUP || ev == Native.WM_CONTEXTMENU)
            {
                ShowMenu();
                return IntPtr.Zero;
            }
        }
        return Native.DefWindowProcW(h, msg, w, l);
    }

    /// <summary>
    /// Builds a new menu on every call, so the folder list reflects FolderMenu at that moment.
    /// FolderMenu runs on the window thread.
    /// </summary>
    private void ShowMenu()
    {
        IntPtr m = Native.CreatePopupMenu();
        Native.AppendMenuW(m, Native.MF_STRING | MFS_DEFAULT, (IntPtr)ID_OPEN, "DALNOZO-Transfer öffnen");
        var folders = FolderMenu?.Invoke() ?? Array.Empty<(string, Action)>();
        if (folders.Count > 0) Native.AppendMenuW(m, Native.MF_SEPARATOR, IntPtr.Zero, null);
        // At most 30 folders are listed. Further entries are left out.
        for (int i = 0; i < folders.Count && i < 30; i++)
            Native.AppendMenuW(m, Native.MF_STRING, (IntPtr)(ID_FOLDERS + i), "Ordner „" + folders[i].Name + "“ öffnen");
        Native.AppendMenuW(m, Native.MF_SEPARATOR, IntPtr.Zero, null);
        Native.AppendMenuW(m, Native.MF_STRING, (IntPtr)ID_SYNC, "Jetzt abgleichen");
        Native.AppendMenuW(m, Native.MF_STRING, (IntPtr)ID_QUIT, "Beenden");
        Native.GetCursorPos(out var pt);
        // The window must be in the foreground so the menu closes when the user clicks elsewhere.
        Native.SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD returns the chosen ID directly, or 0 if dismissed, instead of sending
        // WM_COMMAND.
        int id = Native.TrackPopupMenu(m, Native.TPM_RETURNCMD | TPM_BOTTOMALIGN | Native.TPM_RIGHTBUTTON,
            pt.X, pt.Y, 0, _hwnd, IntPtr.Zero);
        Native.DestroyMenu(m);
        // An ID of 0 matches nothing. Folder indices refer to the list captured when the menu was
        // built.
        if (id == ID_OPEN) _ = Task.Run(() => OnOpen?.Invoke());
        else if (id == ID_SYNC) _ = Task.Run(() => OnSync?.Invoke());
        else if (id == ID_QUIT) _ = Task.Run(() => OnQuit?.Invoke());
        else if (id >= ID_FOLDERS && id - ID_FOLDERS < folders.Count) _ = Task.Run(folders[id - ID_FOLDERS].Open);
    }

    // MARK: - Hinweise

    public void Show(Notice n)
    {
        // Replaced cards are closed with notify false, so their OnClosed is not raised.
        Post(() =>
        {
            // gleicher Schlüssel → der neue ersetzt den alten
            foreach (var old in _toasts.Where(t => t.N.Key == n.Key).ToList())
                CloseToast(old, notify: false);
            // Keeps at most four cards. With four remaining after the same-key removal, the oldest
            // (index 0) is closed to make room.
            if (_toasts.Count >= 4) CloseToast(_toasts[0], notify: false);

            CreateToast(n);
            Relayout();
        });
    }

    public void Close(string key) => Post(() =>
    {
        foreach (var t in _toasts.Where(t => t.N.Key == key).ToList())
            CloseToast(t, notify: false);
        Relayout();
    });

    private void CreateToast(Notice n)
    {
        // Width 380 scaled. The theme is fixed for the card's lifetime.
        var t = new Toast { N = n, Width = S(380), Dark = IsDark() };
        int pad = S(16), iconPx = S(24), gap = S(12), closePx = S(28);
        // At scale 1, indent = 16 + 24 + 12 = 52 and textW = 380 - 52 - 28 - 8 = 292.
        int indent = pad + iconPx + gap;                  // Einzug: Icon + Abstand
        int textW = t.Width - indent - closePx - S(8);    // bis zum ✕

        // Höhe aus der Textlänge messen
        IntPtr dc = Native.GetDC(IntPtr.Zero);
        IntPtr old = Native.SelectObject(dc, _fontTitle);
        // With DT_CALCRECT and DT_WORDBREAK, DrawTextW keeps the width and sets Bottom to the
        // wrapped height. The starting Bottom of 1000 is overwritten.
        var measure = new Native.RECT { Right = textW, Bottom = 1000 };
        Native.DrawTextW(dc, n.Title, -1, ref measure, Native.DT_CALCRECT | Native.DT_NOPREFIX | Native.DT_WORDBREAK);
        Native.SelectObject(dc, _fontText);
        var measure2 = new Native.RECT { Right = textW, Bottom = 1000 };
        // Empty body text takes no height.
        if (n.Text.Length > 0)
            Native.DrawTextW(dc, n.Text, -1, ref measure2, Native.DT_CALCRECT | Native.DT_NOPREFIX | Native.DT_WORDBREAK);
        else
            measure2.Bottom = 0;
        Native.SelectObject(dc, old);
        Native.ReleaseDC(IntPtr.Zero, dc);

        // Layout runs title, 2 px gap, body, then an optional 12 px gap plus a 32 px button row,
        // then padding. At scale 1 with a 19 px title, 36 px body and buttons, y goes 16, 37, 73,
        // 117, giving Height 133.
        int y = pad;
        t.TitleRect = new Native.RECT { Left = indent, Top = y, Right = indent + textW, Bottom = y + measure.Bottom };
        y += measure.Bottom + S(2);
        t.TextRect = new Native.RECT { Left = indent, Top = y, Right = indent + textW, Bottom = y + measure2.Bottom };
        y += measure2.Bottom;

        int btnRowH = S(32);
        bool hasButtons = n.Buttons.Count > 0;
        if (hasButtons) y += S(12) + btnRowH;
        t.Height = y + pad;

        // Created at 0,0 and not yet visible. It stays topmost, has no taskbar entry, and does not
        // take focus; Relayout positions and shows it.
        t.Hwnd = Native.CreateWindowExW(
            Native.WS_EX_TOPMOST | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE,
            "DalneRixHinweis", n.Title,
            Native.WS_POPUP | Native.WS_BORDER,
            0, 0, t.Width, t.Height, IntPtr.Zero, IntPtr.Zero, Native.GetModuleHandleW(null), IntPtr.Zero);

        // ✕ oben rechts
        IntPtr closeB = Native.CreateWindowExW(0, "BUTTON", "✕",
            Native.WS_CHILD | Native.WS_VISIBLE | Native.BS_FLAT,
            t.Width - closePx - S(10), S(10), closePx, closePx, t.Hwnd,
            new IntPtr(ID_CLOSE), IntPtr.Zero, IntPtr.Zero);
        // lParam 1 makes the control redraw with the new font.
        Native.SendMessageW(closeB, Native.WM_SETFONT, _fontButton, new IntPtr(1));
        if (t.Dark) DarkControl(closeB);

        // Aktionen
        int bx = indent, by = t.Height - pad - btnRowH;
        // Buttons run left to right along the bottom row with IDs 60 + i. Width is max(90, 22 + 8
        // per character), so "Öffnen" gives max(90, 70), which is S(90).
        for (int i = 0; i < n.Buttons.Count; i++)
        {
            var b = n.Buttons[i];
            int bw = S(Math.Max(90, 22 + b.Text.Length * 8));
            IntPtr bh = Native.CreateWindowExW(0, "BUTTON", b.Text,
                Native.WS_CHILD | Native.WS_VISIBLE | WS_TABSTOP | (b.Primary ? Native.BS_DEFPUSHBUTTON : Native.BS_PUSHBUTTON),
                bx, by, bw, btnRowH, t.Hwnd, new IntPtr(ID_BTN + i), IntPtr.Zero, IntPtr.Zero);
            Native.SendMessageW(bh, Native.WM_SETFONT, _fontButton, new IntPtr(1));
            if (t.Dark) DarkControl(bh);
            t.Buttons.Add((ID_BTN + i, b));
            bx += bw + S(8);
        }

        // Zero or a negative value means the card stays until closed.
        if (n.AutoCloseSeconds > 0)
            Native.SetTimer(t.Hwnd, new IntPtr(TIMER_CLOSE), (uint)(n.AutoCloseSeconds * 1000), IntPtr.Zero);

        // Appended last, so it is the newest and ends up lowest in the stack.
        _toasts.Add(t);
    }

    /// <summary>
    /// A failure to apply the dark control theme is ignored, and the control keeps its default
    /// look.
    /// </summary>
    private static void DarkControl(IntPtr h)
    {
        try { Native.SetWindowTheme(h, "DarkMode_Explorer", null); } catch { }
    }

    /// <summary>Stapelt die Hinweise – die neuesten unten, am rechten Rand der Arbeitsfläche.</summary>
    private void Relayout()
    {
        Native.SystemParametersInfoW(0x30, 0, out var wa, 0); // SPI_GETWORKAREA
        int y = wa.Bottom - S(12);
        // Walks from the newest card upward. The newest sits 12 px above the work-area bottom, and
        // each earlier card sits 10 px above the next.
        for (int i = _toasts.Count - 1; i >= 0; i--)
        {
            var t = _toasts[i];
            y -= t.Height;
            // HWND_TOPMOST (-1) keeps cards above other windows. SWP_SHOWWINDOW shows a newly
            // created card.
            Native.SetWindowPos(t.Hwnd, new IntPtr(-1), wa.Right - t.Width - S(12), y, t.Width, t.Height,
                Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
            y -= S(10);
        }
    }

    /// <summary>
    /// Removes the card from the list before destroying its window, so messages during destruction
    /// find no card. Callers run Relayout afterwards.
    /// </summary>
    private void CloseToast(Toast t, bool notify)
    {
        _toasts.Remove(t);
        Native.KillTimer(t.Hwnd, new IntPtr(TIMER_CLOSE));
        Native.DestroyWindow(t.Hwnd);
        if (notify && t.N.OnClosed != null) _ = Task.Run(t.N.OnClosed);
    }

    private IntPtr ToastWndProc(IntPtr h, uint msg, IntPtr w, IntPtr l)
    {
        // Null for messages arriving before CreateToast adds the card or after it is removed.
        // These fall through to default handling.
        var t = _toasts.FirstOrDefault(x => x.Hwnd == h);
        switch (msg)
        {
            case WM_MOUSEACTIVATE:
                return new IntPtr(3); // MA_NOACTIVATE: ein Klick aktiviert die Karte nicht
            case Native.WM_PAINT:
                if (t != null)
                {
                    IntPtr hdc = Native.BeginPaint(h, out var ps);
                    Native.GetClientRect(h, out var rc);
                    Native.FillRect(hdc, ref rc, t.Dark ? _brushDark : _brushWhite);
                    if (_iconBig != IntPtr.Zero)
                        Native.DrawIconEx(hdc, S(16), S(16), _iconBig, S(24), S(24), 0, IntPtr.Zero, Native.DI_NORMAL);
                    Native.SetBkMode(hdc, Native.TRANSPARENT);
                    var old = Native.SelectObject(hdc, _fontTitle);
                    // Title colour depends on the level and theme; Ok and other levels use plain
                    // text colours.
                    Native.SetTextColor(hdc, t.N.Level switch
                    {
                        NoticeLevel.Error => t.Dark ? Native.RGB(255, 153, 164) : Native.RGB(164, 38, 44),
                        NoticeLevel.Warn => t.Dark ? Native.RGB(252, 200, 110) : Native.RGB(138, 75, 4),
                        _ => t.Dark ? Native.RGB(255, 255, 255) : Native.RGB(26, 26, 26)
                    });
                    var tr = t.TitleRect;
                    Native.DrawTextW(hdc, t.N.Title, -1, ref tr, Native.DT_LEFT | Native.DT_WORDBREAK | Native.DT_NOPREFIX);
                    Native.SelectObject(hdc, _fontText);
                    Native.SetTextColor(hdc, t.Dark ? Native.RGB(214, 214, 214) : Native.RGB(59, 59, 59));
                    var tr2 = t.TextRect;
                    Native.DrawTextW(hdc, t.N.Text, -1, ref tr2, Native.DT_LEFT | Native.DT_WORDBREAK | Native.DT_NOPREFIX);
                    Native.SelectObject(hdc, old);
                    Native.EndPaint(h, ref ps);
                    return IntPtr.Zero;
                }
                break;
            case Native.WM_CTLCOLORSTATIC: // Hintergrund für Labels/Buttons
            case Native.WM_CTLCOLORBTN:
                // Returning the card's brush gives child controls the same background as the card.
                return t != null && t.Dark ? _brushDark : _brushWhite;
            case Native.WM_TIMER:
                // Auto-close counts as a normal close and raises OnClosed.
                if (t != null) { CloseToast(t, notify: true); Relayout(); return IntPtr.Zero; }
                break;
            case Native.WM_COMMAND:
                if (t != null)
                {
                    // Low word of wParam is the control ID.
                    int id = (int)(w.ToInt64() & 0xFFFF);
                    if (id == ID_CLOSE)
                    {
                        CloseToast(t, notify: true);
                        Relayout();
                        return IntPtr.Zero;
                    }
                    // An unknown ID yields the default tuple, whose Button is null.
                    var btn = t.Buttons.FirstOrDefault(x => x.Id == id);
                    if (btn.Button != null)
                    {
                        // The clicked button's action runs instead of OnClosed, after the card is
                        // gone.
                        var action = btn.Button.OnClick;
                        CloseToast(t, notify: false);
                        Relayout();
                        _ = Task.Run(action);
                    }
                    return IntPtr.Zero;
                }
                break;
        }
        return Native.DefWindowProcW(h, msg, w, l);
    }

    // MARK: - Datei-Dialoge (müssen auf dem Fensterthread laufen)

    public string FileDialog(bool save, string suggested, string filter, string title)
    {
        return Invoke(() =>
        {
            // 2048 bytes is 1024 UTF-16 characters, matching nMaxFile.
            IntPtr pFile = Marshal.AllocHGlobal(2048);
            try
            {
                var buf = new char[1024];
                // At most 1000 characters are copied. The zeroed remainder of buf terminates the
                // string.
                suggested.AsSpan(0, Math.Min(suggested.Length, 1000)).CopyTo(buf);
                Marshal.Copy(buf, 0, pFile, buf.Length);
                var o = new Native.OPENFILENAMEW
                {
                    lStructSize = Marshal.SizeOf<Native.OPENFILENAMEW>(),
                    hwndOwner = _hwnd,
                    lpstrFilter = filter,
                    lpstrFile = pFile,
                    nMaxFile = 1024,
                    lpstrTitle = title,
                    lpstrDefExt = "dalnozo",
                    lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Flags = Native.OFN_EXPLORER | Native.OFN_PATHMUSTEXIST | Native.OFN_NOCHANGEDIR
                          | (save ? Native.OFN_OVERWRITEPROMPT : Native.OFN_FILEMUSTEXIST)
                };
                // Brings the owner window forward so the dialog appears in front.
                Native.SetForegroundWindow(_hwnd);
                bool ok = save ? Native.GetSaveFileNameW(ref o) : Native.GetOpenFileNameW(ref o);
                // Cancel or an error yields null. Otherwise the chosen path is read back from the
                // shared buffer.
                return ok ? Marshal.PtrToStringUni(pFile) : null;
            }
            finally { Marshal.FreeHGlobal(pFile); }
        })!;
    }

    /// <summary>
    /// Per-card state. Rectangles are computed once in CreateToast and reused by every WM_PAINT.
    /// </summary>
    private sealed class Toast
    {
        public IntPtr Hwnd;
        public Notice N = null!;
        public int Height;
        public int Width;
        public bool Dark;
        public Native.RECT TitleRect;
        public Native.RECT TextRect;
        /// <summary>
        /// Maps each child button's control ID to its button so WM_COMMAND can find the action.
        /// </summary>
        public List<(int Id, NoticeButton Button)> Buttons = new();
    }
}
