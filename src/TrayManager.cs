using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JaldeZa.Models;

namespace JaldeZa;

/// <summary>Иконка в трее: цвет = состояние VPN, меню «Открыть» / «Выход», крестик окна прячет его в трей.</summary>
public sealed class TrayManager : IDisposable
{
    private readonly MainWindow _win;
    private readonly NotifyIcon _icon;
    // One icon per state, drawn once; Icon.FromHandle does not own its handle, so they live as
    // long as the app.
    private readonly Dictionary<VpnState, Icon> _icons = new();
    private bool _exiting;

    public TrayManager(MainWindow win)
    {
        _win = win;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowWindow());
        menu.Items.Add("Выход", null, (_, _) =>
        {
            // App.OnExit stops the engine and disposes this icon.
            _exiting = true;
            System.Windows.Application.Current.Shutdown();
        });
        _icon = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowWindow();
        win.Closing += (_, e) =>
        {
            if (_exiting) return;
            e.Cancel = true;
            win.Hide();
        };
        SetState(VpnState.Off);
    }

    public void SetState(VpnState s)
    {
        var (color, text) = s switch
        {
            VpnState.Connected => (Color.FromArgb(61, 220, 151), "Подключено"),
            VpnState.Connecting => (Color.FromArgb(245, 185, 66), "Подключение…"),
            VpnState.Error => (Color.FromArgb(240, 82, 79), "Ошибка"),
            _ => (Color.FromArgb(110, 118, 132), "Отключено"),
        };
        if (!_icons.TryGetValue(s, out var icon))
        {
            using var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var b = new SolidBrush(color);
                g.FillEllipse(b, 1, 1, 14, 14);
            }
            _icons[s] = icon = Icon.FromHandle(bmp.GetHicon());
        }
        _icon.Icon = icon;
        _icon.Text = "galtatro VPN — " + text;
    }

    public void Notify(string title, string text, ToolTipIcon icon) => _icon.ShowBalloonTip(4000, title, text, icon);

    private void ShowWindow()
    {
        _win.Show();
        if (_win.WindowState == System.Windows.WindowState.Minimized) _win.WindowState = System.Windows.WindowState.Normal;
        _win.Activate();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
