/*
 * Holds the three texts shown by the payment-success dialog and raises PropertyChanged when one of
 * them changes, so bound views refresh. Initialize sets all three at once and turns null plan and
 * validity texts into empty strings and a null title into the default success title. Every setter
 * goes through SetProperty, which only raises the event when the stored value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 支付成功对话框视图模型
    /// </summary>
    public class PaymentSuccessDialogViewModel : INotifyPropertyChanged
    {
        private string _planInfo;
        private string _validTimeInfo;
        private string _title;

        /// <summary>
        /// 套餐信息
        /// </summary>
        public string PlanInfo
        {
            get => _planInfo;
            set => SetProperty(ref _planInfo, value);
        }

        /// <summary>
        /// 有效期信息
        /// </summary>
        public string ValidTimeInfo
        {
            get => _validTimeInfo;
            set => SetProperty(ref _validTimeInfo, value);
        }

        /// <summary>
        /// 对话框标题
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 初始化ViewModel
        /// </summary>
        /// <param name="planInfo">套餐信息</param>
        /// <param name="validTimeInfo">有效期信息</param>
        /// <param name="title">对话框标题</param>
        public void Initialize(string? planInfo = null, string? validTimeInfo = null, string? title = null)
        {
            // Each assignment goes through its setter, so calling Initialize again with the same
            // texts raises no events.
            PlanInfo = planInfo ?? string.Empty;
            ValidTimeInfo = validTimeInfo ?? string.Empty;
            Title = title ?? "支付成功";
        }

        /// <summary>
        /// 属性变更事件
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 触发属性变更事件
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 设置属性值并触发变更通知
        /// </summary>
        /// <typeparam name="T">属性类型</typeparam>
        /// <param name="field">字段引用</param>
        /// <param name="value">新值</param>
        /// <param name="propertyName">属性名称</param>
        /// <returns>是否发生了变更</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // The static object.Equals handles null on either side, so writing null over null, or
            // a string over an equal string, returns false and sends no notification.
            if (Equals(field, value))
                return false;

            field = value;
            // The field is written before the event, so handlers that read the property see the
            // new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
