using System.IO;
using System.Windows;
using Microsoft.Win32;
using Monitor.Application.Settings;

namespace Monitor.Initializer;

/// <summary>
/// The setup wizard: one button runs the workflow's current step; a failed step stays current, so
/// the same button runs it again.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DefaultInitializationOperations _operations;
    private readonly InitializationWorkflow _workflow;
    private byte[] _licenseContent = [];

    public MainWindow()
    {
        InitializeComponent();
        _operations = DefaultInitializationOperations.CreateDefault();
        _workflow = new InitializationWorkflow(_operations);
        StepList.ItemsSource = Enum.GetValues<InitializationStep>();
        StartupModeBox.ItemsSource = Enum.GetValues<ConsoleStartupMode>();
        StartupModeBox.SelectedItem = ConsoleStartupMode.Focus;
        ShowProgress();
    }

    protected override void OnClosed(EventArgs e)
    {
        _operations.Dispose();
        base.OnClosed(e);
    }

    private void BrowseLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "License (*.lic)|*.lic|所有文件 (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _licenseContent = File.ReadAllBytes(dialog.FileName);
            LicenseFileBox.Text = dialog.FileName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageText.Text = "读取License文件失败：" + exception.Message;
        }
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        if (_workflow.IsComplete)
        {
            Close();
            return;
        }

        var request = new InitializationRequest(
            UsernameBox.Text,
            PasswordBox.Password,
            (ConsoleStartupMode)StartupModeBox.SelectedItem,
            _licenseContent);
        RunButton.IsEnabled = false;
        MessageText.Text = "正在执行 " + _workflow.CurrentStep + " ...";
        try
        {
            // Off the window's thread: the steps run sc.exe, SQLite and the registry.
            var result = await Task.Run(() => _workflow.RunCurrentStepAsync(request));
            MessageText.Text = result.Message;
        }
        catch (Exception exception)
        {
            // An unexpected error leaves the step current, like a failed result.
            MessageText.Text = _workflow.CurrentStep + " 失败：" + exception.Message;
        }
        finally
        {
            RunButton.IsEnabled = true;
        }

        ShowProgress();
    }

    private void ShowProgress()
    {
        StepList.SelectedItem = _workflow.CurrentStep;
        MachineIdBox.Text = _workflow.MachineId ?? string.Empty;
        ReportPathBox.Text = _workflow.ReportPath ?? string.Empty;
        RunButton.Content = _workflow.IsComplete ? "完成并关闭" : "执行当前步骤";
    }
}
