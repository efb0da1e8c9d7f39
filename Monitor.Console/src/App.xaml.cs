/*
 * Starts the WPF console. On startup it opens a named-pipe command transport and wraps it in one
 * RuntimeConsoleClient, which fills several MainWindow constructor slots. It then applies an
 * optional --window-size argument and shows the window. The transport is kept in a field so OnExit
 * can dispose it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Monitor.Service.Rpc;

namespace Monitor.Console;

/// <summary>
/// WPF 应用程序入口。
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set in OnStartup and cleared in OnExit.
    /// </summary>
    private NamedPipeRuntimeCommandClient? _runtimeTransport;

    /// <summary>
    /// 启动时创建并显示主窗口。
    /// </summary>
    /// <param name="e">启动参数。</param>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 启动时许可状态固定为无效。
        var licenseState = ConsoleLicenseState.Invalid;
        var transport = new NamedPipeRuntimeCommandClient("RCS.Command.v1", RpcServerOptions.DefaultMaxFrameBytes, null);
        var backendClient = new RuntimeConsoleClient(transport);
        _runtimeTransport = transport;
        // The same client instance is passed into every non-null slot.
        var mainWindow = new MainWindow(
            backendClient,
            licenseState,
            backendClient,
            null,
            null,
            null,
            backendClient,
            null,
            backendClient,
            null,
            null,
            null,
            backendClient,
            backendClient,
            backendClient,
            null,
            backendClient);
        // This runs before Show, so the requested size is set before the window appears.
        ApplyDiagnosticWindowSize(mainWindow, e.Args);

        MainWindow = mainWindow;
        mainWindow.Show();
    }

    /// <summary>
    /// 退出时释放运行时命令通道。
    /// </summary>
    /// <param name="e">退出事件参数。</param>
    protected override void OnExit(ExitEventArgs e)
    {
        _runtimeTransport?.Dispose();
        // Clearing the field after disposal means a repeated exit call does nothing.
        _runtimeTransport = null;
        base.OnExit(e);
    }
    private static void ApplyDiagnosticWindowSize(MainWindow window, IReadOnlyList<string> arguments)
    {
        // Only the first matching argument is used, and the prefix match ignores case.
        var sizeArgument = arguments.FirstOrDefault(argument => argument.StartsWith("--window-size=", StringComparison.OrdinalIgnoreCase));
        if (sizeArgument is null) return;

        // For example, "--window-size=1280 x 720" splits on 'x' into ["1280","720"], because
        // TrimEntries strips the spaces.
        var dimensions = sizeArgument["--window-size=".Length..].Split('x', StringSplitOptions.TrimEntries);
        // NumberStyles.Integer rejects values such as "1280.5". A wrong part count, a non-number
        // or a size below the window minimums leaves the size unchanged.
        if (dimensions.Length != 2
            || !double.TryParse(dimensions[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(dimensions[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var height)
            || width < window.MinWidth
            || height < window.MinHeight)
        {
            return;
        }

        window.SetDiagnosticWindowSize(width, height);
    }
}
