/*
 * Drives the uninstaller's window through four panels: an offer panel with a countdown, a
 * retention panel, a progress panel and a goodbye panel, switched by toggling Visibility. On load
 * it awaits pricing through the view model, then asks a server for this build's mode; a Free
 * answer skips straight to the retention panel. Buying VIP either signals a running main program
 * over the named pipe or launches its executable, then exits with code 2, while keeping the
 * program exits with 1. Confirming runs Uninstall.exe silently behind a simulated progress bar,
 * and the goodbye button removes this executable and its folder through a temporary batch file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MulWeChat.Core.Services.Implementations;
using UninstallRetention.Models;
using UninstallRetention.Services;
using UninstallRetention.ViewModels;

namespace UninstallRetention;

public partial class MainWindow : Window
{
    private MainViewModel _viewModel;
    /// <summary>
    /// Separate from the view model's own timer; this one writes the minute and second text blocks
    /// directly.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _countdownTimer;
    private readonly ConfigurationService _configService;
    private readonly PricingService _pricingService;
    /// <summary>
    /// Read once at construction and never reset by this window.
    /// </summary>
    private DateTime _endTime;

    public MainWindow()
    {
        InitializeComponent();
        _configService = new ConfigurationService();
        _pricingService = new PricingService();
        // The same PricingService instance is shared with the view model, whose constructor
        // already starts one pricing load; MainWindow_Loaded then awaits a second.
        _viewModel = new MainViewModel(_pricingService);
        DataContext = _viewModel;

        // 初始化倒计时器
        InitializeCountdown();

        // 启动倒计时器
        StartCountdownTimer();

        // 窗口加载完成后开始加载数据
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// The mode check runs only after pricing finishes, so the offer panel is visible until then
    /// even when the mode turns out to be Free.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // 异步加载优惠价格数据
        if (_viewModel != null)
        {
            await _viewModel.LoadPricingDataAsync();
        }

        if (!await CheckVersionModeAsync())
            ShowRetentionPanel();
    }

    /// <summary>
    /// 初始化倒计时
    /// </summary>
    private void InitializeCountdown()
    {
        _endTime = _configService.GetCountdownEndTime();
    }

    /// <summary>
    /// 启动倒计时器
    /// </summary>
    private void StartCountdownTimer()
    {
        _countdownTimer = new System.Windows.Threading.DispatcherTimer();
        _countdownTimer.Interval = TimeSpan.FromSeconds(1);
        _countdownTimer.Tick += CountdownTimer_Tick;
        _countdownTimer.Start();
    }

    /// <summary>
    /// 倒计时Tick事件处理
    /// </summary>
    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        // Example: 75 min 9 s left gives TotalMinutes 75.15, shown as "75" and "09"; hours are not
        // split out, so beyond 99 minutes the minute text has three digits.
        TimeSpan timeLeft = _endTime - DateTime.Now;

        // At or past the end time the display stays at 00:00 while the timer keeps ticking.
        if (timeLeft.TotalSeconds <= 0)
        {
            if (CountdownMinutesText != null)
                CountdownMinutesText.Text = "00";
            if (CountdownSecondsText != null)
                CountdownSecondsText.Text = "00";
        }
        else
        {
            int minutes = (int)timeLeft.TotalMinutes;
            string minuteStr = minutes.ToString("D2");
            string secondStr = timeLeft.Seconds.ToString("D2");

            if (CountdownMinutesText != null)
                CountdownMinutesText.Text = minuteStr;
            if (CountdownSecondsText != null)
                CountdownSecondsText.Text = secondStr;
        }
    }

    /// <summary>
    /// 关闭窗口按钮点击事件
    /// </summary>
    private void CloseWindow_Click(object sender, RoutedEventArgs e)
    {
        // 直接退出，不执行任何操作
        Environment.Exit(0);
    }

    /// <summary>
    /// 继续卸载按钮点击事件
    /// </summary>
    private void ContinueUninstall_Click(object sender, RoutedEventArgs e)
    {
        // 显示最终确认面板
        ShowRetentionPanel();
    }

    /// <summary>
    /// VIP购买按钮点击事件处理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void PurchaseVIP_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Used only as a client; StartAsync is never called, so nothing listens in this
            // process.
            var ipcService = new UninstallRetentionIpcService();

            // 检查主程序是否正在运行
            if (ipcService.IsMainApplicationRunning())
            {
                // 通过IPC通信发送续命请求
                bool requestSent = await ipcService.SendRetentionRequestAsync();
                // Both outcomes exit with code 2; a failed send only adds a message telling the
                // user to open the program themselves.
                if (requestSent)
                {
                    Environment.Exit(2); // 特殊的退出代码：表示用户选择续命
                }
                else
                {
                    // IPC通信失败，提示用户
                    MessageBox.Show("无法与运行中的程序通信，请手动打开程序查看VIP优惠。", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                    Environment.Exit(2);
                }
            }
            else
            {
                // 主程序未运行 - 启动主程序并直接显示VIP优惠面板
                var mainAppPath = ResolveMulWeChatExePath();
                // The uninstaller exits only after a successful launch; if no executable is found,
                // the window stays open so the user can choose another action.
                if (string.IsNullOrEmpty(mainAppPath) || !File.Exists(mainAppPath))
                {
                    MessageBox.Show("找不到主程序文件，请重新安装或检查注册表。", "错误",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    return; // 不退出卸载程序
                }

                // The offer is requested by the --show-vip-offer argument instead of the pipe
                // message, since no server is running to receive it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = mainAppPath,
                    Arguments = "--show-vip-offer",
                    UseShellExecute = true
                });
                Environment.Exit(2); // 特殊的退出代码：表示用户选择续命
            }
        }
        catch (Exception ex)
        {
            // Failures from Process.Start or the IPC calls land here, and the window stays open.
            MessageBox.Show("操作失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns false only when the server answers success with data whose mode equals Free,
    /// ignoring case. Any network, HTTP or parse error, a missing mode or any other mode returns
    /// true, which keeps the offer panel.
    /// </summary>
    private async Task<bool> CheckVersionModeAsync()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Prefers the informational version, then the assembly version, then a literal
            // fallback.
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "1.0.0";

            var url = PricingService.BaseUrl + "/api/version/mode/?version=" + Uri.EscapeDataString(version);
            using var client = new HttpClient();
            var response = await client.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                // GetBoolean throws if success is not a JSON boolean, and the empty catch turns
                // that into true.
                if (root.TryGetProperty("success", out var succ) && succ.GetBoolean() &&
                    root.TryGetProperty("data", out var dat))
                {
                    string? mode = null;
                    if (dat.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String) mode = m.GetString();
                    // A missing or non-string mode leaves mode null, which never equals Free, so
                    // the offer is kept.
                    return !string.Equals(mode, "Free", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch { }
        return true;
    }

    /// <summary>
    /// 显示续命面板
    /// </summary>
    private void ShowRetentionPanel()
    {
        PromotionPanel.Visibility = Visibility.Collapsed;
        RetentionPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 最终确认卸载按钮点击事件
    /// </summary>
    private async void FinalUninstall_Click(object sender, RoutedEventArgs e)
    {
        // 显示卸载进度面板
        ShowUninstallProgress();

        // 开始真正的卸载过程；卸载程序没有运行时回到续命面板，不显示告别面板
        if (!await StartUninstallWithProgress())
        {
            // When Uninstall.exe is missing, fails to start or throws, the user returns to the
            // retention panel instead of the goodbye panel.
            UninstallProgressPanel.Visibility = Visibility.Collapsed;
            RetentionPanel.Visibility = Visibility.Visible;
            return;
        }

        // 卸载完成后显示告别面板
        ShowGoodbyePanel();
    }

    /// <summary>
    /// 显示卸载进度面板
    /// </summary>
    private void ShowUninstallProgress()
    {
        RetentionPanel.Visibility = Visibility.Collapsed;
        UninstallProgressPanel.Visibility = Visibility.Visible;
        UninstallProgressBar.IsIndeterminate = false; // 不使用不确定模式
        UninstallProgressBar.Value = 0; // 从0%开始
    }

    /// <summary>
    /// 显示告别面板
    /// </summary>
    private void ShowGoodbyePanel()
    {
        UninstallProgressPanel.Visibility = Visibility.Collapsed;
        GoodbyePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 执行卸载功能
    /// </summary>
    private async Task<bool> StartUninstallWithProgress()
    {
        // Set by the continuation on a thread-pool thread and polled by the second loop below.
        bool uninstallCompleted = false;
        Random random = new Random();

        // 启动真正的卸载过程
        var uninstallTask = StartUninstallProcess();
        // The continuation runs whether the task succeeds or faults; StartUninstallProcess catches
        // its own exceptions, so it normally ends with true or false.
        uninstallTask.ContinueWith(_ => uninstallCompleted = true);

        // 进度条控制逻辑：快速仿真前期，最后进度条等待卸载程序结束
        double progress = 0;

        // 前期快速增加到95%
        while (progress < 95)
        {
            // Five steps take about one second: 20, 40, 60, 80, then 100 clamped to 95.
            progress += 20; // 每次20个百分点
            if (progress > 95) progress = 95;

            Dispatcher.Invoke(() =>
            {
                UninstallProgressBar.Value = progress;
                ProgressText.Text = $"正在卸载... {progress:F0}%";
            });

            await Task.Delay(200); // 每200ms更新一次
        }

        // 95%之后等待卸载程序完成
        while (!uninstallCompleted)
        {
            // 95%后的缓慢等待阶段，随机缓慢增加
            double randomIncrement = random.Next(1, 4); // 每次缓慢增加1-3%
            // From 95, steps of 1 to 3 every 300 ms reach the 99 cap within two to four ticks, and
            // the bar then holds there until the uninstaller exits.
            progress += randomIncrement;

            if (progress > 99) progress = 99; // 最高到99%，不超过这个值

            Dispatcher.Invoke(() =>
            {
                UninstallProgressBar.Value = progress;
                ProgressText.Text = $"正在卸载... {progress:F0}%";
            });

            await Task.Delay(300); // 每300ms检查一次
        }

        // 确保卸载程序完全完成
        if (!await uninstallTask)
            return false;

        // 最终设置为100%
        Dispatcher.Invoke(() =>
        {
            UninstallProgressBar.Value = 100;
            ProgressText.Text = "卸载完成 100%";
        });

        // 短暂显示100%完成状态
        await Task.Delay(500);
        return true;
    }

    /// <summary>
    /// 执行实际的卸载过程
    /// </summary>
    private async Task<bool> StartUninstallProcess()
    {
        try
        {
            // 执行原有的卸载逻辑
            // 检查是否存在Uninstall.exe
            string uninstallPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe");

            // Uninstall.exe is looked up next to this executable, not in the main program's
            // install path.
            if (File.Exists(uninstallPath))
            {
                // 启动Uninstall.exe /S进行静默卸载
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = uninstallPath,
                    Arguments = "/S",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // A null process falls through to the same message below and returns false.
                if (process != null)
                {
                    // 异步等待卸载程序完成
                    await Task.Run(() => process.WaitForExit());
                    // Returns true as soon as the process exits; its exit code is not examined.
                    return true;
                }
            }

            Dispatcher.Invoke(() => MessageBox.Show("未找到卸载程序：" + uninstallPath, "错误", MessageBoxButton.OK, MessageBoxImage.Error));
            return false;
        }
        catch (Exception ex)
        {
            // 如果卸载过程出现异常，显示错误信息
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show("卸载过程中出现错误：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            });
            return false;
        }
    }

    /// <summary>
    /// 告别按钮点击事件
    /// </summary>
    private void Goodbye_Click(object sender, RoutedEventArgs e)
    {
        // 执行文件夹自删除脚本
        SelfDelete();
    }

    /// <summary>
    /// 自删除功能
    /// </summary>
    private void SelfDelete()
    {
        try
        {
            // 获取UninstallRetention.exe的完整路径
            string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? "";
            // An empty path aborts with a message and leaves the process running.
            if (string.IsNullOrEmpty(exePath))
            {
                MessageBox.Show("无法获取程序路径", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string folderPath = Path.GetDirectoryName(exePath) ?? "";
            // The script waits about two seconds (three pings) so this process can exit and
            // release its file. It then deletes the executable and removes the folder, which rd
            // without /s does only if the folder is empty, then deletes itself; it lives in the
            // temp folder so it outlives the install folder.
            string batPath = Path.Combine(Path.GetTempPath(), "final_cleanup.bat");

            // 创建强力删除批处理脚本（无循环判断，直接rd删除目录）
            string batContent = $"@echo off\nping 127.0.0.1 -n 3 > nul\ndel /f /q \"{exePath}\"\nrd \"{folderPath}\"\ndel \"%~f0\"";

            // 使用系统 ANSI 代码页（避免cmd.exe乱码），.NET 中 Encoding.Default 是 UTF-8
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // CodePagesEncodingProvider must be registered before GetEncoding can return ANSI code
            // pages such as 936 on .NET Core.
            File.WriteAllText(batPath, batContent, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));

            // 启动脚本
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // 退出应用
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            MessageBox.Show("自删除失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 is the same code that KeepUsing_Click returns.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// 继续使用按钮点击事件
    /// </summary>
    private void KeepUsing_Click(object sender, RoutedEventArgs e)
    {
        // 直接退出，返回退出代码1（通知主程序取消卸载）
        Environment.Exit(1);
    }

    /// <summary>
    /// 窗口拖拽移动
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws unless the left button is down, hence the ButtonState check.
            DragMove();
        }
    }

    /// <summary>
    /// Tries three sources in order: a sibling executable, the InstallPath value under the
    /// product's HKLM key, then the DisplayIcon of its Uninstall entry. Each candidate must exist
    /// on disk, and any failure yields null.
    /// </summary>
    private string? ResolveMulWeChatExePath()
    {
        try
        {
            // 默认同目录
            var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MulWeChat.exe");
            if (File.Exists(local)) return local;

            // 安装目录注册表
            var installPath = ReadRegistryString(Microsoft.Win32.RegistryHive.LocalMachine, @"Software\MulWeChat", "InstallPath");
            if (!string.IsNullOrWhiteSpace(installPath))
            {
                var exe = Path.Combine(installPath, "MulWeChat.exe");
                if (File.Exists(exe)) return exe;
            }

            // Uninstall项
            var displayIcon = ReadRegistryString(Microsoft.Win32.RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MulWeChat", "DisplayIcon");
            if (!string.IsNullOrWhiteSpace(displayIcon))
            {
                var candidate = NormalizeExePath(displayIcon);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch (Exception) { }
        return null;
    }

    private string? ReadRegistryString(Microsoft.Win32.RegistryHive hive, string subKeyPath, string valueName)
    {
        // Checks the 64-bit registry view first, then the 32-bit one, returning the first
        // non-blank string; non-string values count as missing.
        var views = new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
        foreach (var view in views)
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var subKey = baseKey.OpenSubKey(subKeyPath);
                if (subKey == null) continue;
                var value = subKey.GetValue(valueName) as string;
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Example: the DisplayIcon value "\"C:\Prog\app.exe\",0" is cut at the comma, then trimmed of
    /// spaces and quotes to C:\Prog\app.exe. A comma at index 0 is not cut.
    /// </summary>
    private string NormalizeExePath(string path)
    {
        var trimmed = path;
        var commaIndex = trimmed.IndexOf(',');
        if (commaIndex > 0)
        {
            trimmed = trimmed.Substring(0, commaIndex);
        }
        return trimmed.Trim().Trim('"');
    }
}
