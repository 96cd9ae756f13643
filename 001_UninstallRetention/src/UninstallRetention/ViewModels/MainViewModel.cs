/*
 * Backs the retention window's bindings with prices, a countdown split into day, hour, minute and
 * second strings, and a step number, raising PropertyChanged on every set. The constructor loads a
 * saved CountdownConfig, overrides its price and end time from ConfigurationService, starts a
 * one-second DispatcherTimer and starts a pricing fetch without awaiting it. A successful fetch
 * updates the bound prices and saves them to the config; otherwise the config's values are shown.
 * RestartCountdown moves the end time and saves it, and Dispose stops the timer.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using UninstallRetention.Models;
using UninstallRetention.Services;

namespace UninstallRetention.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the bound
    /// setters run there too.
    /// </summary>
    private DispatcherTimer _countdownTimer;
    private CountdownConfig _config;
    private readonly ConfigurationService _configService;
    private readonly PricingService _pricingService;

    private int _currentStep = 1;
    private string _daysText = "00";
    private string _hoursText = "00";
    private string _minutesText = "00";
    private string _secondsText = "00";
    /// <summary>
    /// Shown until a pricing result or the config fallback replaces it; with these defaults
    /// SavedAmount is 39 − 19 = 20.
    /// </summary>
    private decimal _currentPrice = 19.0m; // 当前价格（优惠价）
    private decimal _originalPrice = 39.0m; // 原价
    private bool _isPriceLoading = false; // 价格加载状态

    /// <summary>
    /// Order matters: the config must be loaded before InitializeTimer, because its immediate
    /// UpdateCountdown reads _config.EndTime.
    /// </summary>
    public MainViewModel(PricingService? pricingService = null)
    {
        _configService = new ConfigurationService();
        _pricingService = pricingService ?? new PricingService();

        // 加载配置
        _config = ConfigManager.LoadConfig();

        // 初始化配置数据
        LoadConfiguration();

        // 初始化倒计时器
        InitializeTimer();

        // 异步加载优惠价格数据
        _ = LoadPricingDataAsync();
    }

    /// <summary>
    /// Runs after ConfigManager.LoadConfig, so Price and EndTime from ConfigurationService replace
    /// the saved ones, while OriginalPrice keeps the saved value.
    /// </summary>
    private void LoadConfiguration()
    {
        // 加载倒计时配置
        _config.Price = _configService.GetPrice();
        _config.EndTime = _configService.GetCountdownEndTime();
    }

    /// <summary>
    /// 异步加载价格数据
    /// </summary>
    public async Task LoadPricingDataAsync()
    {
        try
        {
            // Set before the request so bindings can show a loading state; the finally clears it
            // on every path.
            IsPriceLoading = true;

            Console.WriteLine("[MainViewModel] 开始加载价格数据");

            // 调用优惠价格API
            var result = await _pricingService.GetUninstallRetentionPricingAsync();

            // Requires both Success and non-null Data; otherwise the config prices are shown.
            if (result.Success && result.Data != null)
            {
                Console.WriteLine("[MainViewModel] 价格数据加载成功");

                // 更新价格
                CurrentPrice = result.Data.Price;
                OriginalPrice = result.Data.OriginalPrice;

                // 更新配置文件
                _config.Price = result.Data.Price;
                // Once saved, these server prices become the fallback if a later request fails.
                _config.OriginalPrice = result.Data.OriginalPrice;

                // 自动保存配置文件，确保下次打开时能显示更新后的价格
                ConfigManager.SaveConfig(_config);

                Console.WriteLine($"[MainViewModel] 价格更新完成 - 优惠价: ￥{CurrentPrice}, 原价: ￥{OriginalPrice}");
            }
            else
            {
                Console.WriteLine($"[MainViewModel] 价格数据加载失败: {result.Error}");

                // 使用本地配置作为后备
                CurrentPrice = _config.Price;
                OriginalPrice = _config.OriginalPrice;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MainViewModel] 加载价格数据异常: {ex.Message}");

            // 使用本地配置作为后备
            CurrentPrice = _config.Price;
            OriginalPrice = _config.OriginalPrice;
        }
        finally
        {
            IsPriceLoading = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            _currentStep = value;
            OnPropertyChanged(nameof(CurrentStep));
        }
    }

    public string DaysText
    {
        get => _daysText;
        set
        {
            _daysText = value;
            OnPropertyChanged(nameof(DaysText));
        }
    }

    public string HoursText
    {
        get => _hoursText;
        set
        {
            _hoursText = value;
            OnPropertyChanged(nameof(HoursText));
        }
    }

    public string MinutesText
    {
        get => _minutesText;
        set
        {
            _minutesText = value;
            OnPropertyChanged(nameof(MinutesText));
        }
    }

    public string SecondsText
    {
        get => _secondsText;
        set
        {
            _secondsText = value;
            OnPropertyChanged(nameof(SecondsText));
        }
    }

    /// <summary>
    /// Alias of CurrentPrice; CurrentPrice's setter raises its change notification.
    /// </summary>
    public decimal Price => CurrentPrice;

    public decimal OriginalPrice
    {
        get => _originalPrice;
        set
        {
            _originalPrice = value;
            OnPropertyChanged(nameof(OriginalPrice));
            OnPropertyChanged(nameof(SavedAmount));
        }
    }

    /// <summary>
    /// Computed on each read; both price setters raise its notification so bindings refresh.
    /// </summary>
    public decimal SavedAmount => _originalPrice - _currentPrice;

    public decimal CurrentPrice
    {
        get => _currentPrice;
        set
        {
            _currentPrice = value;
            OnPropertyChanged(nameof(CurrentPrice));
            OnPropertyChanged(nameof(Price));
            OnPropertyChanged(nameof(SavedAmount));
        }
    }

    public bool IsPriceLoading
    {
        get => _isPriceLoading;
        set
        {
            _isPriceLoading = value;
            OnPropertyChanged(nameof(IsPriceLoading));
        }
    }

    private void InitializeTimer()
    {
        _countdownTimer = new DispatcherTimer();
        _countdownTimer.Interval = TimeSpan.FromSeconds(1);
        _countdownTimer.Tick += OnTimerTick;
        _countdownTimer.Start();

        // Called once at once, so the text is filled before the first one-second tick.
        UpdateCountdown();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Days are never computed: 1 day, 2 h and 5 min left gives TotalMinutes 1565, shown as
        // hours "26" and minutes "05".
        TimeSpan timeLeft = _config.EndTime - DateTime.Now;

        if (timeLeft.TotalSeconds > 0)
        {
            // The cast truncates: 90.5 minutes left gives hours "01", minutes "30" and seconds
            // "30".
            int totalMinutes = (int)timeLeft.TotalMinutes;
            int seconds = timeLeft.Seconds;
            if (totalMinutes >= 60)
            {
                int hours = totalMinutes / 60;
                int minutes = totalMinutes % 60;
                DaysText = "00";
                HoursText = hours.ToString("D2");
                MinutesText = minutes.ToString("D2");
                SecondsText = seconds.ToString("D2");
            }
            else
            {
                DaysText = "00";
                HoursText = "00";
                MinutesText = totalMinutes.ToString("D2");
                SecondsText = seconds.ToString("D2");
            }
        }
        else
        {
            // 倒计时结束
            DaysText = "00";
            HoursText = "00";
            MinutesText = "00";
            SecondsText = "00";
        }
    }

    /// <summary>
    /// Sets the bound step number with no range check.
    /// </summary>
    public void GoToStep(int step)
    {
        CurrentStep = step;
    }

    public void RestartCountdown()
    {
        // 重新开始15分钟优惠
        _config.EndTime = DateTime.Now.AddMinutes(15);
        _config.IsActive = true;
        // Saved so a later ConfigManager.LoadConfig returns the new end time.
        ConfigManager.SaveConfig(_config);

        UpdateCountdown();
    }

    /// <summary>
    /// The class is not IDisposable, so the owner must call this to stop ticking; a running
    /// DispatcherTimer otherwise keeps this object reachable through its Tick handler.
    /// </summary>
    public void Dispose()
    {
        _countdownTimer?.Stop();
        _countdownTimer = null;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raised on whichever thread set the property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
