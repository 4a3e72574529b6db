/*
 * Runs a command-line VPN client as a child process and turns its lifecycle into VpnState
 * transitions. ConnectAsync starts the process, feeds it the password through standard input, and
 * returns. Reaching Connected depends on InterpretLine spotting the client's success line, while
 * recognised error lines only update the detail text and the remembered last issue.
 * DisconnectAsync asks the process to stop with a console break and waits, and OnExited maps the
 * exit onto Disconnected or Failed. _gate guards the process, state and last error, but
 * StateChanged is raised outside the lock on whichever thread produced the change.
 */
using System.Diagnostics;
using System.IO;

namespace AnyConnectAssistant;

internal enum VpnState { Disconnected, Connecting, Connected, Disconnecting, Failed }

internal sealed class VpnEngine
{
    private readonly object _gate = new();
    private Process? _process;
    private VpnState _state = VpnState.Disconnected;
    private string _lastError = "";

    public event Action<VpnState, string>? StateChanged;

    public VpnState State { get { lock (_gate) return _state; } }

    public string DiagnosticSummary
    {
        get
        {
            lock (_gate)
                return $"AnyConnect Windows test build\nTime: {DateTimeOffset.Now:O}\n" +
                    $"OS: {Environment.OSVersion}\nState: {_state}\nLast issue: {_lastError}";
        }
    }

    /// <summary>
    /// Checks the Program Files folder, then the x86 one, returning the first executable that
    /// exists or null; a folder that resolves empty is skipped.
    /// </summary>
    public static string? FindOpenConnect()
    {
        foreach (var folder in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            var candidate = Path.Combine(folder, "OpenConnect", "openconnect.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public async Task ConnectAsync(string server, string username, string password)
    {
        lock (_gate)
        {
            // A live process, or any state other than Disconnected or Failed, means a session is
            // in progress; the exception reaches MainWindow as form error text.
            if (_process is { HasExited: false } || _state is not (VpnState.Disconnected or VpnState.Failed))
                throw new InvalidOperationException("已有连接正在运行。");
            _lastError = "";
        }
        // The lookup happens before Connecting is set, so a missing executable leaves the state
        // unchanged.
        var openConnect = FindOpenConnect();
        if (openConnect is null)
            throw new FileNotFoundException("尚未安装 OpenConnect 连接组件。当前测试版需要先安装 OpenConnect Windows 命令行程序。");

        SetState(VpnState.Connecting, "正在建立安全连接…");
        // A console is still created for the child because TrySendBreak later attaches to it; the
        // Hidden style keeps that window out of sight.
        var startInfo = new ProcessStartInfo(openConnect)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Each value goes through ArgumentList, so the username and server are quoted
        // individually; the password never appears on the command line and is delivered on stdin
        // instead.
        foreach (var argument in new[] { "--protocol=anyconnect", "--user", username,
            "--passwd-on-stdin", "--non-inter", "--reconnect-timeout=30", server })
            startInfo.ArgumentList.Add(argument);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var started = false;
        // Handlers are attached before Start, so the exit and every line read after
        // BeginOutputReadLine are handled; EnableRaisingEvents is what makes Exited fire.
        process.OutputDataReceived += (_, e) => InterpretLine(e.Data);
        process.ErrorDataReceived += (_, e) => InterpretLine(e.Data);
        process.Exited += (_, _) => OnExited(process);
        try
        {
            if (!process.Start()) throw new InvalidOperationException("连接组件未能启动。");
            started = true;
            // Any previous process object, necessarily already exited because of the check at the
            // top, is disposed and replaced here.
            lock (_gate) { _process?.Dispose(); _process = process; }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.StandardInput.WriteLineAsync(password);
            await process.StandardInput.FlushAsync();
            // Closing stdin after the single password line tells the client that no more input
            // follows.
            process.StandardInput.Close();
        }
        catch
        {
            // Only this attempt's process is killed and unpublished; the state becomes Failed, and
            // the original exception is rethrown to the caller.
            if (started && !process.HasExited) process.Kill();
            lock (_gate) { if (ReferenceEquals(_process, process)) _process = null; }
            process.Dispose();
            SetState(VpnState.Failed, "连接组件启动失败，请联系支持人员。");
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        Process? process;
        lock (_gate) process = _process;
        // With nothing running there is nothing to stop, so the state is simply set to
        // Disconnected.
        if (process is null || process.HasExited)
        {
            SetState(VpnState.Disconnected, "已断开连接。");
            return;
        }
        SetState(VpnState.Disconnecting, "正在安全断开…");
        if (!ConsoleSignal.TrySendBreak(process.Id))
        {
            // If the break cannot be delivered, the process is left alone and the state reverts to
            // Connected, keeping the Disconnect button enabled.
            SetState(VpnState.Connected, "无法安全断开。请联系支持人员；连接仍在运行。");
            return;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // On a normal exit the state change comes from OnExited; this method only handles the
        // 15-second timeout, reverting to Connected.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { SetState(VpnState.Connected, "断开超时，连接仍可能运行。请联系支持人员。"); }
    }

    private void InterpretLine(string? line)
    {
        // Tests run in order and the first match wins. Only the success line changes state; error
        // lines go through RecordIssue. Because && binds tighter than ||, the second certificate
        // case needs both server certificate and failed in the same line.
        if (string.IsNullOrWhiteSpace(line)) return;
        if (line.Contains("Connected as ", StringComparison.OrdinalIgnoreCase))
            SetState(VpnState.Connected, "连接已建立，可以开始使用。");
        else if (line.Contains("certificate verify failed", StringComparison.OrdinalIgnoreCase) ||
                 line.Contains("server certificate", StringComparison.OrdinalIgnoreCase) &&
                 line.Contains("failed", StringComparison.OrdinalIgnoreCase))
            RecordIssue("服务器证书验证失败，请勿忽略此提示，联系支持人员。");
        else if (line.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
                 line.Contains("login failed", StringComparison.OrdinalIgnoreCase))
            RecordIssue("账号或密码验证失败，请核对后重试。");
        else if (line.Contains("resolve", StringComparison.OrdinalIgnoreCase) &&
                 line.Contains("failed", StringComparison.OrdinalIgnoreCase))
            RecordIssue("无法解析服务器地址，请检查网络或联系支持人员。");
        else if (line.Contains("connection refused", StringComparison.OrdinalIgnoreCase) ||
                 line.Contains("connection timed out", StringComparison.OrdinalIgnoreCase))
            RecordIssue("服务器暂时无法连接，请稍后重试或联系支持人员。");
    }

    private void OnExited(Process process)
    {
        VpnState state;
        lock (_gate) state = _state;
        // An exit while Connecting is a failed attempt and reports the last recorded issue; for
        // example, a login failed line becomes the Failed detail. Exits seen in Disconnected or
        // Failed change nothing.
        if (state is VpnState.Disconnecting or VpnState.Connected)
            SetState(VpnState.Disconnected, "连接已断开。");
        else if (state == VpnState.Connecting)
            SetState(VpnState.Failed, string.IsNullOrEmpty(_lastError)
                ? "连接未建立。请核对信息或联系支持人员。"
                : _lastError);
    }

    private void RecordIssue(string detail)
    {
        VpnState state;
        // The state is reported unchanged, so the UI keeps its title and only the detail text
        // shows the issue.
        lock (_gate) { _lastError = detail; state = _state; }
        StateChanged?.Invoke(state, detail);
    }

    private void SetState(VpnState state, string detail)
    {
        lock (_gate)
        {
            _state = state;
            // Storing Failed details as the last error makes them appear in DiagnosticSummary.
            if (state == VpnState.Failed) _lastError = detail;
        }
        StateChanged?.Invoke(state, detail);
    }
}

internal static class ConsoleSignal
{
    /// <summary>
    /// The Win32 control code for a break event, also the code the ignoring handler compares
    /// against.
    /// </summary>
    private const uint CtrlBreakEvent = 1;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(HandlerRoutine handlerRoutine, bool add);

    private delegate bool HandlerRoutine(uint ctrlType);

    // Held in a field so the routine that Windows calls is never collected.
    private static readonly HandlerRoutine IgnoreBreak = ctrlType => ctrlType == CtrlBreakEvent;

    public static bool TrySendBreak(int processId)
    {
        // AttachConsole fails if this process already has a console or the target has none; the
        // caller then reports that the disconnect could not be sent.
        if (!AttachConsole((uint)processId)) return false;
        // Process group 0 sends the break to every process on the attached console, including this
        // one. The break arrives on its own thread after the call returns, so the handler that
        // ignores it stays registered.
        try { SetConsoleCtrlHandler(IgnoreBreak, true); return GenerateConsoleCtrlEvent(CtrlBreakEvent, 0); }
        finally { FreeConsole(); }
    }
}
