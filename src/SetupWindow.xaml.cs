/*
 * Dialog that asks for the subscription link, checks it, saves it through ConfigManager, and
 * closes with DialogResult true only after the save succeeds. A failed check or save shows its
 * message in ErrorText and keeps the dialog open.
 */
using System.Windows;
using JaldeZa.Models;

namespace JaldeZa;

public partial class SetupWindow : Window
{
    private readonly ConfigManager _cfg;

    public SetupWindow(ConfigManager cfg)
    {
        InitializeComponent();
        _cfg = cfg;
        Loaded += (_, _) => UrlBox.Focus();
    }

    private void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        var url = (UrlBox.Text ?? "").Trim();
        // This pre-check shows a format hint here, and SaveSuburl repeats the check.
        if (!ConfigManager.LooksLikeSuburl(url))
        {
            ErrorText.Text = "Похоже, это не ссылка-подписка. Нужен формат https://…/api/vpn/sub/…";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        var (ok, err) = _cfg.SaveSuburl(url);
        if (!ok)
        {
            ErrorText.Text = err;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }
    private void CancelBtn_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
