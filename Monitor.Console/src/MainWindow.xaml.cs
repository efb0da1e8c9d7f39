/*
 * Runs the console window in three stages: a licence check, then sign-in, then the tabbed screens.
 * Once someone signs in, one DispatcherTimer polls the runtime snapshot and the active alarms at
 * the refresh interval, and a second one recomputes alarm durations every second without calling
 * the service. The data of each screen lives in a state object (dashboard, alarm centre, sound,
 * devices, history), and the Show methods copy that state into the controls after every change.
 * Every click and tick runs through RunAsync, which shows errors in the status line. When the
 * service refuses the session, RunAsync stops both timers and returns to sign-in.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Monitor.Application.Devices;
using Monitor.Application.History;
using Monitor.Application.Settings;
using Monitor.Application.Users;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

/// <summary>
/// The licence, sign-in, then one tab per screen; the screens' rules live in their state classes.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IConsoleAuthenticationService _authentication;
    /// <summary>
    /// This is the licence state passed in at start and is only read in Window_Loaded. Licence
    /// checks and imports made later go through ApplyLicenseAsync and do not change it.
    /// </summary>
    private readonly ConsoleLicenseState _licenseState;
    private readonly IAlarmCenterService _alarms;
    private readonly IAlarmSoundPlayer _soundPlayer;
    private readonly TimeProvider _time;
    private readonly IDeviceManagementClient _devices;
    private readonly IDeviceCsvFileDialog _deviceCsvDialog;
    private readonly IHistoryClient _history;
    private readonly IHistoryCsvFileDialog _historyCsvDialog;
    private readonly IHistoryClearConfirmation _historyClearConfirmation;
    /// <summary>
    /// Called with the details panel's KVM address when the link is clicked.
    /// </summary>
    private readonly Action<Uri> _openKvmLink;
    private readonly IRuntimeSnapshotClient _snapshot;
    private readonly IUserManagementClient _users;
    private readonly ILicenseClient _license;
    private readonly ILicenseFileDialog _licenseFileDialog;
    private readonly IConsolePreferencesClient _preferences;
    /// <summary>
    /// The interval is fixed in the constructor, and the timer runs only between sign-in and a
    /// refused session or close.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Ticks every second so the alarm durations keep counting between two service refreshes.
    /// </summary>
    private readonly DispatcherTimer _durationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DashboardState _dashboard;
    private readonly AlarmCenterState _alarmCenter;
    /// <summary>
    /// The alarm sound starts unmuted; Mute_Click changes it.
    /// </summary>
    private readonly ConsoleSoundState _sound = new(initiallyMuted: false);
    private readonly DeviceManagementState _deviceState = new([]);
    private readonly HistoryState _historyState = new();
    /// <summary>
    /// Null before sign-in and after a refused session. StartHandling_Click reads SubjectId from
    /// it, so handling an alarm assumes someone is signed in.
    /// </summary>
    private ConsoleAuthenticationResult? _user;
    /// <summary>
    /// Set only by SetDiagnosticWindowSize, and keeps Focus mode from maximising the window.
    /// </summary>
    private bool _diagnosticSize;
    /// <summary>
    /// True while RefreshAsync runs, so a tick that arrives meanwhile returns at once.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True while ShowDashboard refills the filter boxes, so the changes it makes are not taken as
    /// operator input.
    /// </summary>
    private bool _updatingFilters;

    /// <param name="refreshInterval">How often the dashboard and the alarms are read; null means 5 seconds.</param>
    /// <param name="openKvmLink">Opens a device's KVM page; null opens it in the default browser.</param>
    public MainWindow(
        IConsoleAuthenticationService? authenticationService,
        ConsoleLicenseState licenseState,
        IAlarmCenterService? alarmCenterService,
        IAlarmSoundPlayer? alarmSoundPlayer,
        TimeProvider? timeProvider,
        TimeSpan? refreshInterval,
        IDeviceManagementClient? deviceManagementClient,
        IDeviceCsvFileDialog? deviceCsvFileDialog,
        IHistoryClient? historyClient,
        IHistoryCsvFileDialog? historyCsvFileDialog,
        IHistoryClearConfirmation? historyClearConfirmation,
        Action<Uri>? openKvmLink,
        IRuntimeSnapshotClient snapshotClient,
        IUserManagementClient userManagementClient,
        ILicenseClient licenseClient,
        ILicenseFileDialog? licenseFileDialog,
        IConsolePreferencesClient preferencesClient)
    {
        // The optional services fall back to unavailable or system defaults. The snapshot, user,
        // licence and preference clients are required and throw on null.
        _authentication = authenticationService ?? new UnavailableConsoleAuthenticationService();
        _licenseState = licenseState;
        _alarms = alarmCenterService ?? new UnavailableAlarmCenterService();
        _soundPlayer = alarmSoundPlayer ?? new SystemAlarmSoundPlayer();
        _time = timeProvider ?? TimeProvider.System;
        _devices = deviceManagementClient ?? new UnavailableDeviceManagementClient();
        _deviceCsvDialog = deviceCsvFileDialog ?? new SystemDeviceCsvFileDialog();
        _history = historyClient ?? new UnavailableHistoryClient();
        _historyCsvDialog = historyCsvFileDialog ?? new SystemHistoryCsvFileDialog();
        _historyClearConfirmation = historyClearConfirmation ?? new MessageBoxHistoryClearConfirmation();
        _openKvmLink = openKvmLink ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        _snapshot = snapshotClient ?? throw new ArgumentNullException(nameof(snapshotClient));
        _users = userManagementClient ?? throw new ArgumentNullException(nameof(userManagementClient));
        _license = licenseClient ?? throw new ArgumentNullException(nameof(licenseClient));
        _licenseFileDialog = licenseFileDialog ?? new SystemLicenseFileDialog();
        _preferences = preferencesClient ?? throw new ArgumentNullException(nameof(preferencesClient));
        // Both states start empty and are filled by the first refresh after sign-in.
        _dashboard = new DashboardState([], Now);
        _alarmCenter = new AlarmCenterState([], Now);
        _refreshTimer = new DispatcherTimer { Interval = refreshInterval ?? TimeSpan.FromSeconds(5) };
        // The tick goes through RunAsync, so a session refused during polling sends the window
        // back to sign-in.
        _refreshTimer.Tick += async (_, _) => await RunAsync(RefreshAsync);
        _durationTimer.Tick += (_, _) =>
        {
            _alarmCenter.RefreshDurations(Now);
            ShowAlarms();
        };
        // Runs last because the XAML hooks up handlers, such as DashboardFilter_Changed, that can
        // fire while the controls are built and use the fields set above.
        InitializeComponent();
    }

    /// <summary>
    /// Local time from the injected TimeProvider, which stamps status lines, alarm durations and
    /// history ranges.
    /// </summary>
    private DateTimeOffset Now => _time.GetLocalNow();

    /// <summary>
    /// A size given on the command line wins over the startup mode's maximised window.
    /// </summary>
    public void SetDiagnosticWindowSize(double width, double height)
    {
        _diagnosticSize = true;
        WindowState = WindowState.Normal;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// A valid start-up licence goes straight to sign-in. Otherwise the service is asked, and
    /// sign-in appears only if it reports the licence as valid.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await RunAsync(
        () => _licenseState == ConsoleLicenseState.Valid ? ShowSignInAsync() : CheckLicenseAsync());

    /// <summary>
    /// Stops both timers so no refresh or duration tick runs once the window is gone.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _refreshTimer.Stop();
        _durationTimer.Stop();
    }

    /// <summary>
    /// Every screen action runs through here, so a refused command shows the service's message.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (UnauthorizedAccessException ex)
        {
            // The service refused the session (it restarted, or the user was disabled) and the
            // client dropped the token: polling stops and sign-in starts again, as at start.
            // ShowSignInAsync sends no token, so it cannot come back here.
            _refreshTimer.Stop();
            _durationTimer.Stop();
            _user = null;
            UserText.Text = string.Empty;
            MainTabs.Visibility = Visibility.Collapsed;
            ShowStatus(ex.Message, error: true);
            // The status line keeps the refusal message, and the sign-in screen is shown again,
            // including the startup-mode window form.
            await RunAsync(ShowSignInAsync);
        }
        catch (Exception ex)
        {
            // Any other failure only shows the message; the screens keep what they last displayed.
            ShowStatus(ex.Message, error: true);
        }
    }

    private void ShowStatus(string text, bool error = false)
    {
        // The status line always begins with the local time, for example "14:05:09 登录成功。".
        StatusText.Text = $"{Now:HH:mm:ss} {text}";
        StatusText.Foreground = error ? Brushes.Firebrick : Brushes.Black;
    }

    private async void CheckLicense_Click(object sender, RoutedEventArgs e) => await RunAsync(CheckLicenseAsync);

    private async Task CheckLicenseAsync() => await ApplyLicenseAsync(await _license.GetLicenseStatusAsync(default));

    private async void ImportLicense_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // A cancelled dialog returns null, and nothing is sent to the service.
        if (_licenseFileDialog.SelectLicense() is { } content)
        {
            await ApplyLicenseAsync(await _license.ImportLicenseAsync(content, default));
        }
    });

    /// <summary>
    /// An invalid status leaves the licence panel showing, with the service's reason. A valid one
    /// moves on to sign-in.
    /// </summary>
    private async Task ApplyLicenseAsync(ConsoleLicenseStatus status)
    {
        LicenseText.Text = status.State == ConsoleLicenseState.Valid ? "授权有效。" : $"授权无效：{status.Message}";
        if (status.State == ConsoleLicenseState.Valid)
        {
            await ShowSignInAsync();
        }
    }

    private async Task ShowSignInAsync()
    {
        LicensePanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        UserNameBox.Focus();
        // Read before sign-in, so the window takes its form before anyone uses it. Focus makes the
        // console a frameless full-screen station; Dashboard leaves an ordinary window.
        if ((await _preferences.GetConsolePreferencesAsync(default)).StartupMode == ConsoleStartupMode.Focus)
        {
            // Focus removes the window frame and maximises the window, unless a diagnostic size
            // was set. The Dashboard mode changes nothing here.
            WindowStyle = WindowStyle.None;
            if (!_diagnosticSize)
            {
                WindowState = WindowState.Maximized;
            }
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The user name is trimmed but the password is sent exactly as typed.
        var result = await _authentication.AuthenticateAsync(UserNameBox.Text.Trim(), PasswordBox.Password, default);
        // The password is cleared whether or not the sign-in succeeded.
        PasswordBox.Clear();
        if (!result.IsAuthenticated)
        {
            ShowStatus("用户名或密码错误。", error: true);
            return;
        }

        _user = result;
        // The role decides what the window shows: the device and user tabs and the history export
        // and clear buttons are visible only to administrators.
        var admin = ShellAccessPolicy.CanManageSystem(result.Role);
        DevicesTab.Visibility = UsersTab.Visibility = ExportHistoryButton.Visibility = ClearHistoryButton.Visibility =
            admin ? Visibility.Visible : Visibility.Collapsed;
        UserText.Text = $"{result.DisplayName}（{(admin ? "管理员" : "操作员")}）";
        LoginPanel.Visibility = Visibility.Collapsed;
        MainTabs.Visibility = Visibility.Visible;
        MainTabs.SelectedIndex = 0;
        ShowStatus("登录成功。");
        // The timers start before the first refresh; if a tick arrives while that refresh is still
        // waiting, the _refreshing flag turns it away.
        _refreshTimer.Start();
        _durationTimer.Start();
        await RefreshAsync();
        if (admin)
        {
            // Only administrators load the device and user lists, which back the tabs that only
            // they can see.
            await LoadDevicesAsync();
            await LoadUsersAsync();
        }
    });

    /// <summary>
    /// Each refresh works in this order: dashboard, alarm grid, sound, then the open details. The
    /// sound decision therefore always uses the alarms just read.
    /// </summary>
    private async Task RefreshAsync()
    {
        // A slow service must not pile refreshes up behind one another.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            _dashboard.ReplaceDevices(await _snapshot.GetDashboardDevicesAsync(default), Now);
            ShowDashboard();
            var alarms = await _alarms.GetActiveAlarmsAsync(default);
            _alarmCenter.ReplaceActiveAlarms(alarms, Now);
            // The sound state receives the same alarm list as the alarm centre, and Play is called
            // on each refresh where it asks for the sound.
            _sound.ReplaceActiveAlarms(alarms);
            ShowAlarms();
            if (_sound.ShouldPlayAlarmSound)
            {
                _soundPlayer.Play();
            }

            // The selection outlives the refresh by device number; ShowDashboard has already
            // closed the details if its device is gone.
            if (_dashboard.SelectedDevice is { } selected)
            {
                await ShowDetailsAsync(selected);
            }
        }
        // A refused session goes on to RunAsync, which returns to sign-in.
        catch (Exception ex) when (ex is not UnauthorizedAccessException)
        {
            // Other errors only report a failed refresh; polling continues, and the next tick
            // tries again.
            ShowStatus($"刷新失败：{ex.Message}", error: true);
        }
        finally
        {
            // The flag is cleared even when a refused session escapes, so polling can resume after
            // the next sign-in.
            _refreshing = false;
        }
    }

    private void ShowDashboard()
    {
        // SetOptions changes SelectedItem, which raises DashboardFilter_Changed; the flag makes
        // that handler return at once.
        _updatingFilters = true;
        SetOptions(WorkshopBox, "全部车间", _dashboard.Workshops, _dashboard.WorkshopFilter);
        SetOptions(LineBox, "全部产线", _dashboard.Lines, _dashboard.LineFilter);
        _updatingFilters = false;
        var count = _dashboard.Statistics;
        // The line reads, for example, "共 12 台 · 生产 8 · 待机 2 · 故障 1 · 关机 1 · IO 断线 0", followed by
        // the overflow note (only when some devices are not shown) and the refresh time.
        StatisticsText.Text = $"共 {count.Total} 台 · 生产 {count.Producing} · 待机 {count.Standby} · 故障 {count.Fault} · 关机 {count.PowerOff} · IO 断线 {count.IoOffline}"
            + (_dashboard.OverflowCount > 0 ? $" · 另有 {_dashboard.OverflowCount} 台未显示" : string.Empty)
            + $" · 更新于 {_dashboard.LastRefreshedAt:HH:mm:ss}";
        LayoutCircles();
        if (!_dashboard.IsDetailsOpen)
        {
            DetailsPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The list is replaced only when it changed, so a refresh does not close an open drop-down.
    /// </summary>
    private static void SetOptions(ComboBox box, string all, IReadOnlyList<string> values, string? selected)
    {
        // The "all" entry always sits at index 0, which DashboardFilter_Changed reads as no
        // filter.
        string[] items = [all, .. values];
        if (box.ItemsSource is not string[] current || !current.SequenceEqual(items))
        {
            box.ItemsSource = items;
        }

        // A null filter selects the "all" entry.
        box.SelectedItem = selected ?? all;
    }

    private void DashboardFilter_Changed(object sender, RoutedEventArgs e)
    {
        // Also raised while InitializeComponent builds the boxes and while ShowDashboard refills them.
        if (_updatingFilters || !IsLoaded)
        {
            return;
        }

        // Category and sort are cast from SelectedIndex, so the order of the items in those boxes
        // must match the order of the enum members.
        _dashboard.SetCategoryFilter((DashboardCategory)CategoryBox.SelectedIndex);
        // Index 0 is the "all" entry and becomes a null filter; any other item is used by its
        // text.
        _dashboard.SetWorkshopFilter(WorkshopBox.SelectedIndex > 0 ? (string)WorkshopBox.SelectedItem : null);
        _dashboard.SetLineFilter(LineBox.SelectedIndex > 0 ? (string)LineBox.SelectedItem : null);
        _dashboard.SetSearchText(SearchBox.Text);
        _dashboard.SetSort((DashboardSort)SortBox.SelectedIndex);
        ShowDashboard();
    }

    private void DeviceArea_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutCircles();

    /// <summary>
    /// Rebuilds every circle from scratch on each refresh, filter change and resize, with the
    /// diameter computed from the number of visible devices and the area's current size.
    /// </summary>
    private void LayoutCircles()
    {
        var devices = _dashboard.VisibleDevices;
        var diameter = DashboardGridLayout.CalculateDeviceDiameter(devices.Count, DeviceArea.ActualWidth, DeviceArea.ActualHeight);
        DevicePanel.Children.Clear();
        foreach (var device in devices)
        {
            // The margins make the 12-pixel gap that the layout leaves between circles.
            var circle = new Grid { Width = diameter, Height = diameter, Margin = new Thickness(6), ToolTip = device.LocationLabel };
            circle.Children.Add(new Ellipse { Fill = CategoryBrush(device.Category) });
            circle.Children.Add(new TextBlock
            {
                Text = $"{device.DeviceNumber}\n{device.StateLabel}",
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (device.IsBlinking)
            {
                // A blinking circle fades from full opacity to 0.3 over 600 ms and back, for as
                // long as the circle exists.
                circle.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(600))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                });
            }

            // Each handler captures its own device, so a click opens the details of the device as
            // it was when the circles were built.
            circle.MouseLeftButtonUp += async (_, _) => await RunAsync(() => ShowDetailsAsync(device));
            DevicePanel.Children.Add(circle);
        }
    }

    /// <summary>
    /// Any category not listed here is drawn purple.
    /// </summary>
    private static Brush CategoryBrush(DashboardCategory category) => category switch
    {
        DashboardCategory.Producing => Brushes.ForestGreen,
        DashboardCategory.Standby => Brushes.Goldenrod,
        DashboardCategory.Fault => Brushes.Firebrick,
        DashboardCategory.PowerOff => Brushes.DimGray,
        DashboardCategory.IoOffline => Brushes.SteelBlue,
        _ => Brushes.MediumPurple
    };

    private async Task ShowDetailsAsync(DashboardDevice device)
    {
        // The device is selected before the service is asked, so the next refresh reopens the
        // details for the same device number.
        _dashboard.SelectDevice(device);
        // A null answer means the device has left monitoring, so the details close and the status
        // line says so.
        if (await _snapshot.GetRemoteDeviceAsync(device.DeviceNumber, default) is not { } remote)
        {
            CloseDetails();
            ShowStatus($"设备 {device.DeviceNumber} 已不在监控中。", error: true);
            return;
        }

        // The text mixes the service's remote view with the dashboard row's alarm, event, endpoint
        // and sampling time. The recent-event line is null when there is no event, and the filter
        // drops it.
        DetailsText.Text = string.Join("\n", new[]
        {
            $"设备 {remote.DeviceNumber}",
            remote.Location,
            remote.ProductionStateLabel,
            $"报警时间 {remote.AlarmOccurredAtLabel}",
            $"当前报警 {device.CurrentAlarm ?? "--"}",
            device.RecentEvent is { } recent ? $"最近事件 {recent}" : null,
            remote.RedSignalLabel,
            remote.YellowSignalLabel,
            remote.GreenSignalLabel,
            $"{remote.IoStatusLabel} {device.IoEndpoint}",
            $"最近采集 {device.LastSampleLabel}",
            remote.KvmStatusLabel,
            $"KVM 最近在线 {remote.LastKvmOnlineAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "--"}"
        }.Where(line => line is not null));
        // The link keeps the address that KvmLink_Click passes to _openKvmLink.
        KvmLink.NavigateUri = remote.KvmUri;
        KvmLinkText.Text = $"打开 KVM {remote.KvmUri}";
        DetailsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Goes through RunAsync, so a failure to open the address shows in the status line.
    /// </summary>
    private async void KvmLink_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() =>
        {
            _openKvmLink(KvmLink.NavigateUri);
            return Task.CompletedTask;
        });

    private void CloseDetails_Click(object sender, RoutedEventArgs e) => CloseDetails();

    /// <summary>
    /// Clears the selection in the state as well, so the next refresh does not reopen the panel.
    /// </summary>
    private void CloseDetails()
    {
        _dashboard.CloseDetails();
        DetailsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The grid is refilled every second for the durations; the handling button acts on press, so
    /// a refill between press and release cannot swallow the click.
    /// </summary>
    private void ShowAlarms()
    {
        // The source is assigned again on every call, which lets the per-second duration ticks
        // show their new values.
        AlarmGrid.ItemsSource = _alarmCenter.Items;
        AlarmCountText.Text = _alarmCenter.IsEmpty ? "当前无报警" : $"活动报警 {_alarmCenter.ActiveCount} 条";
    }

    private async void StartHandling_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Each row's button carries that row's alarm as its DataContext.
        var alarm = (AlarmCenterItem)((FrameworkElement)sender).DataContext;
        var handled = await _alarms.StartHandlingAsync(alarm.AlarmId, _user!.SubjectId, Now, default);
        // The service's answer updates the grid at once, without waiting for the next poll.
        _alarmCenter.ApplyHandlingResult(handled, Now);
        // Taking the alarm over silences it at once, not only after the next refresh.
        _sound.AcknowledgeAlarm(alarm.AlarmId);
        ShowAlarms();
        ShowStatus($"已开始处理 {alarm.DeviceNumber} 的报警。");
    });

    /// <summary>
    /// Only changes the sound state; Play is decided again on the next refresh.
    /// </summary>
    private void Mute_Click(object sender, RoutedEventArgs e) => _sound.SetGlobalMute(MuteBox.IsChecked == true);

    private async void LoadDevices_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadDevicesAsync);

    private async Task LoadDevicesAsync()
    {
        // The whole list is replaced by the service's list.
        _deviceState.Replace(await _devices.ListAsync(default));
        ShowDevices();
    }

    private void ShowDevices()
    {
        DeviceGrid.ItemsSource = _deviceState.Items;
        // Default button labels apply when no device is selected.
        DeviceGrid.SelectedItem = _deviceState.SelectedDevice;
        EnableDeviceButton.Content = _deviceState.SelectedDevice?.EnableActionLabel ?? "启用/停用";
        DeleteDeviceButton.Content = _deviceState.SelectedDevice?.DeleteActionLabel ?? "删除设备";
    }

    private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selection that differs from the state's is taken. ShowDevices itself sets
        // SelectedItem, and this check keeps that from starting another round.
        if (DeviceGrid.SelectedItem is DeviceManagementItem item && item != _deviceState.SelectedDevice)
        {
            _deviceState.Select(item.Id);
            ShowDevices();
        }
    }

    /// <summary>
    /// With no selection it throws, and RunAsync shows the message.
    /// </summary>
    private DeviceManagementItem SelectedDevice() =>
        _deviceState.SelectedDevice ?? throw new InvalidOperationException("请先选择设备。");

    private void NewDevice_Click(object sender, RoutedEventArgs e) => OpenEditor(DeviceEditorInput.CreateNew());

    /// <summary>
    /// With no device selected, the click does nothing.
    /// </summary>
    private void EditDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_deviceState.SelectedDevice is { } item)
        {
            OpenEditor(DeviceEditorInput.From(item.Device));
        }
    }

    private void OpenEditor(DeviceEditorInput input)
    {
        EditorPanel.DataContext = input;
        // A null DeviceId marks a new device, and SaveDevice_Click creates one instead of
        // updating.
        EditorPanel.Header = input.DeviceId is null ? "新增设备" : $"编辑设备 {input.DeviceCode}";
        EditorPanel.Visibility = Visibility.Visible;
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e) => EditorPanel.Visibility = Visibility.Collapsed;

    private async void SaveDevice_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // A number the binding could not convert leaves the old value in the input; saving it would
        // store something the operator did not type.
        if (EditorFields.Children.OfType<TextBox>().Any(Validation.GetHasError))
        {
            ShowStatus("请修正标红的输入。", error: true);
            return;
        }

        var input = (DeviceEditorInput)EditorPanel.DataContext;
        var saved = input.DeviceId is { } id
            ? await _devices.UpdateAsync(id, input.ToDefinition(), default)
            : await _devices.CreateAsync(input.ToDefinition(), default);
        // The saved record comes from the service and replaces or adds the row without reloading
        // the list.
        _deviceState.Upsert(saved);
        EditorPanel.Visibility = Visibility.Collapsed;
        ShowDevices();
        ShowStatus($"设备 {saved.DeviceCode} 已保存。");
    });

    private async void EnableDevice_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var item = SelectedDevice();
        // Asks for the opposite of the stored flag. The status line then uses the label of the
        // item read before the change, which names the action just done.
        _deviceState.Upsert(await _devices.SetEnabledAsync(item.Id, !item.Device.Enabled, default));
        ShowDevices();
        ShowStatus($"设备 {item.DeviceCode} 已{item.EnableActionLabel}。");
    });

    private async void DeleteDevice_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var item = SelectedDevice();
        // The dialog defaults to No, so pressing Enter cancels.
        if (MessageBox.Show(this, $"确定{item.DeleteActionLabel} {item.DeviceCode}？", "设备管理",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await _devices.DeleteAsync(item.Id, default);
        _deviceState.ApplyDelete(result);
        ShowDevices();
        // A device with history is marked deleted instead of removed, and the message says so.
        ShowStatus(result.Outcome == DeviceDeleteOutcome.PhysicallyDeleted
            ? $"设备 {item.DeviceCode} 已删除。"
            : $"设备 {item.DeviceCode} 有历史记录，已标记删除并保留历史。");
    });

    private async void TestIo_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _devices.TestIoAsync(SelectedDevice().Id, default);
        ShowStatus(
            result.Success
                ? $"{result.DeviceCode} IO 测试成功：AI1 {result.Ai1Mv} mV · AI2 {result.Ai2Mv} mV · AI3 {result.Ai3Mv} mV"
                : $"{result.DeviceCode} IO 测试失败：{result.Error}",
            error: !result.Success);
    });

    private async void ImportCsv_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // A cancelled dialog leaves the device list and the import panel unchanged.
        if (await _deviceCsvDialog.OpenCsvAsync(default) is not { } file)
        {
            return;
        }

        // The import report updates the device list, the summary and the per-row grid in the state
        // before they are shown.
        _deviceState.ApplyImport(await _devices.ImportCsvAsync(file.FileName, file.Content, default));
        ImportSummaryText.Text = _deviceState.ImportSummary;
        ImportGrid.ItemsSource = _deviceState.ImportRows;
        ImportPanel.Visibility = Visibility.Visible;
        ShowDevices();
    });

    private async void SaveTemplate_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The import maps columns by header, and the headers are DeviceDefinition's field names.
        var header = string.Join(",", typeof(DeviceDefinition).GetConstructors()[0].GetParameters().Select(p => p.Name));
        // The bytes begin with the UTF-8 preamble, followed by the header line and CRLF.
        byte[] content = [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(header + "\r\n")];
        if (await _deviceCsvDialog.SaveTemplateAsync("设备导入模板.csv", content, default))
        {
            ShowStatus("导入模板已保存。");
        }
    });

    /// <summary>
    /// The current controls are read on every call, so export and clear use the filters on screen
    /// even when no query was run with them.
    /// </summary>
    private HistoryQuery BuildHistoryQuery()
    {
        _historyState.SelectCategory((HistoryCategory)HistoryCategoryBox.SelectedIndex);
        // SelectedValue must hold an int, or the cast throws and RunAsync reports it.
        _historyState.RangeDays = (int)HistoryRangeBox.SelectedValue;
        return _historyState.BuildQuery(Now, HistoryDeviceBox.Text, HistoryEventBox.Text);
    }

    private async void QueryHistory_Click(object sender, RoutedEventArgs e) => await RunAsync(() => QueryHistoryAsync(BuildHistoryQuery()));

    private async Task QueryHistoryAsync(HistoryQuery query)
    {
        // The results replace the previous query's rows.
        _historyState.Replace(await _history.QueryAsync(query, default));
        HistoryGrid.ItemsSource = _historyState.Items;
        ShowStatus(_historyState.IsEmpty ? "没有符合条件的记录。" : $"{_historyState.CategoryLabel}记录 {_historyState.Items.Count} 条。");
    }

    private async void ExportHistory_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var query = BuildHistoryQuery();
        var content = await _history.ExportCsvAsync(query, default);
        // The suggested name holds the category label and the local time as yyyyMMddHHmmss;
        // nothing is reported when the save dialog is cancelled.
        if (await _historyCsvDialog.SaveAsync($"历史_{_historyState.CategoryLabel}_{Now:yyyyMMddHHmmss}.csv", content, default))
        {
            ShowStatus("历史已导出。");
        }
    });

    private async void ClearHistory_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var query = BuildHistoryQuery();
        // Clears everything up to now that matches the filters shown, not only the chosen days.
        var request = new HistoryClearRequest(query.To, query.Category, query.DeviceCode, query.EventType);
        if (!_historyClearConfirmation.Confirm(request))
        {
            return;
        }

        var result = await _history.ClearAsync(request, default);
        // The same query runs again, so the grid shows what is left after the clear.
        await QueryHistoryAsync(query);
        ShowStatus($"已清理 {result.TotalDeleted} 条历史。");
    });

    private async void LoadUsers_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadUsersAsync);

    private async Task LoadUsersAsync()
    {
        // The grid shows new rows built from the service's list, each with a Chinese role and
        // status label and the creation time in local time.
        UserGrid.ItemsSource = (await _users.ListUsersAsync(default)).Select(user => new UserRow(
            user,
            user.Username,
            user.Role == UserRole.Administrator ? "管理员" : "操作员",
            user.Enabled ? "已启用" : "已停用",
            user.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).ToArray();
    }

    /// <summary>
    /// The row carries its user: a grid sorted by a column header no longer matches the list's
    /// order, so an index would reach another user.
    /// </summary>
    private UserRecord SelectedUser() => UserGrid.SelectedItem is UserRow row
        ? row.User
        : throw new InvalidOperationException("请先选择用户。");

    private async void CreateOperator_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The list is reloaded from the service after the create instead of the new user being
        // added locally.
        var user = await _users.CreateOperatorAsync(NewUserNameBox.Text.Trim(), NewUserPasswordBox.Password, default);
        NewUserNameBox.Clear();
        NewUserPasswordBox.Clear();
        await LoadUsersAsync();
        ShowStatus($"操作员 {user.Username} 已创建。");
    });

    private async void EnableUser_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var selected = SelectedUser();
        // The message uses the returned user's Enabled flag, so it shows the state the service
        // actually stored.
        var user = await _users.SetOperatorEnabledAsync(selected.Id, !selected.Enabled, default);
        await LoadUsersAsync();
        ShowStatus($"{user.Username} 已{(user.Enabled ? "启用" : "停用")}。");
    });

    private async void ResetPassword_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The password box is cleared only after the service accepts the reset; a refused reset
        // leaves it filled.
        var user = await _users.ResetOperatorPasswordAsync(SelectedUser().Id, ResetPasswordBox.Password, default);
        ResetPasswordBox.Clear();
        ShowStatus($"{user.Username} 的密码已重置。");
    });

    /// <summary>
    /// The display columns are texts computed when the list is loaded, while User keeps the record
    /// that the actions use.
    /// </summary>
    private sealed record UserRow(UserRecord User, string Username, string Role, string Status, string Created);
}
