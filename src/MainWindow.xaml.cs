/*
 * Drives a single VPN session from a form. The connect handler validates the server, account and
 * password and hands them to a VpnEngine. The engine's StateChanged events arrive on other threads
 * and are marshalled onto the UI thread, where they update the title, detail text, status dot and
 * button states. Closing while a session is active is deferred: a disconnect runs, and the window
 * closes itself once the engine reports Disconnected. A separate path checks for preview updates
 * and keeps the last manifest found for the download button.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;

namespace AnyConnectAssistant;

public partial class MainWindow : Window
{
    private readonly VpnEngine _vpn = new();
    /// <summary>
    /// Set while a close is waiting on a disconnect; it also makes a second close attempt during
    /// that wait cancel without starting another disconnect, and both disconnect paths close the
    /// window when it is set.
    /// </summary>
    private bool _closeAfterDisconnect;
    private UpdateManifest? _availableUpdate;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "开发预览版 " + UpdateChecker.CurrentVersion;
        // The engine raises StateChanged from process output and exit callbacks rather than the UI
        // thread, so each update is queued onto the dispatcher before any control is touched.
        _vpn.StateChanged += (state, detail) => Dispatcher.BeginInvoke(() => ShowState(state, detail));
        // This is only a warning and the form stays usable; OnConnectClick repeats the check
        // before any connection is attempted.
        if (!IsAdministrator())
            ShowFormError("请以管理员身份启动，以便配置 VPN 网络。正式安装版会自动请求权限。");
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        FormError.Visibility = Visibility.Collapsed;
        string server = ServerBox.Text.Trim();
        string username = UserBox.Text.Trim();
        string password = PasswordInput.Password;
        // Checks run in this order and stop at the first failure, focusing the offending field
        // where there is one.
        if (!IsValidServer(server)) { ShowFormError("请输入有效的服务器域名，例如 node.vpn-provider.example。"); return; }
        if (string.IsNullOrWhiteSpace(username)) { ShowFormError("请输入账号。"); UserBox.Focus(); return; }
        if (string.IsNullOrEmpty(password)) { ShowFormError("请输入密码。"); PasswordInput.Focus(); return; }
        if (!IsAdministrator()) { ShowFormError("请以管理员身份启动客户端。"); return; }

        // The password box is cleared before connecting, so it ends up empty whether the attempt
        // succeeds or throws.
        PasswordInput.Clear();
        // ConnectAsync throws when a session is already in progress, when the client executable is
        // missing, or when it fails to start; its message is shown as is.
        try { await _vpn.ConnectAsync(server, username, password); }
        catch (Exception ex) { ShowFormError(ex.Message); }
    }

    private async void OnDisconnectClick(object sender, RoutedEventArgs e)
    {
        await _vpn.DisconnectAsync();
        if (_closeAfterDisconnect && _vpn.State == VpnState.Disconnected) Close();
    }

    private void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_vpn.DiagnosticSummary);
        StatusDetail.Text = "诊断信息已复制，可发送给客服。";
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button prevents overlapping checks. Clearing _availableUpdate first means
        // a failed check leaves no stale manifest behind the hidden download button.
        CheckUpdateButton.IsEnabled = false;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        _availableUpdate = null;
        UpdateStatusText.Text = "正在检查更新…";
        try
        {
            _availableUpdate = await UpdateChecker.CheckAsync();
            if (_availableUpdate is null)
                UpdateStatusText.Text = "已是最新开发预览版。";
            else
            {
                UpdateStatusText.Text = $"发现新版 {_availableUpdate.Version}（仅供测试）。";
                DownloadUpdateButton.Visibility = Visibility.Visible;
            }
        }
        catch (Exception)
        {
            UpdateStatusText.Text = "检查失败，请确认网络后重试。";
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private void OnDownloadUpdateClick(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is not null) UpdateChecker.OpenDownload(_availableUpdate);
    }

    private async void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Disconnected and Failed sessions let the window close at once.
        if (_vpn.State is not VpnState.Connected and not VpnState.Connecting and not VpnState.Disconnecting) return;
        // Cancel must be set before the first await, because the window reads it as soon as this
        // async void handler yields.
        e.Cancel = true;
        if (_vpn.State == VpnState.Connecting) { StatusDetail.Text = "正在连接，请等待结果后再关闭。"; return; }
        // A close requested while the deferred disconnect is still running is simply cancelled.
        if (_closeAfterDisconnect) return;
        _closeAfterDisconnect = true;
        await _vpn.DisconnectAsync();
        // If the disconnect failed or timed out, the flag is cleared so that a later close attempt
        // tries again.
        if (_vpn.State == VpnState.Disconnected) Close();
        else _closeAfterDisconnect = false;
    }

    private void ShowState(VpnState state, string detail)
    {
        StatusTitle.Text = state switch
        {
            VpnState.Connecting => "正在连接", VpnState.Connected => "已连接",
            VpnState.Disconnecting => "正在断开", VpnState.Failed => "连接未成功", _ => "尚未连接"
        };
        StatusDetail.Text = detail;
        StatusDot.Fill = new SolidColorBrush(state switch
        {
            VpnState.Connected => Color.FromRgb(85, 184, 72),
            VpnState.Failed => Color.FromRgb(180, 35, 24),
            VpnState.Connecting or VpnState.Disconnecting => Color.FromRgb(234, 160, 44),
            _ => Color.FromRgb(148, 163, 184)
        });
        // Connect is enabled in exactly the two states that ConnectAsync accepts.
        ConnectButton.IsEnabled = state is VpnState.Disconnected or VpnState.Failed;
        DisconnectButton.IsEnabled = state == VpnState.Connected;
    }

    private void ShowFormError(string message)
    {
        FormError.Text = message;
        FormError.Visibility = Visibility.Visible;
    }

    private static bool IsValidServer(string server) =>
        Uri.CheckHostName(server) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6
        && server.Length <= 253 && !server.Contains(' ');

    /// <summary>
    /// True only when the current token holds the Administrators role, so an unelevated session
    /// under UAC returns false even for an admin account.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
