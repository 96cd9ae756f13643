/*
 * Opens the Alipay payment page in a dialog's web view once its view model has an order address,
 * and again whenever that address changes. Called only after EnsureCoreWebView2Async, so the web
 * view never starts with the default environment.
 */
using System;
using System.ComponentModel;
using Microsoft.Web.WebView2.Wpf;

namespace MulWeChat.Views
{
    internal static class PaymentPageNavigation
    {
        public static void Follow(WebView2CompositionControl webView, INotifyPropertyChanged? viewModel, string propertyName, Func<string?> paymentUrl)
        {
            void Navigate()
            {
                if (Uri.TryCreate(paymentUrl(), UriKind.Absolute, out var paymentUri))
                    webView.Source = paymentUri;
            }
            if (viewModel != null)
            {
                viewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == propertyName)
                        webView.Dispatcher.InvokeAsync(Navigate);
                };
            }
            Navigate();
        }
    }
}
