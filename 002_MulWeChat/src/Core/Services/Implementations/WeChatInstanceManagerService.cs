/*
 * Keeps the one live list of running chat-client instances that the avatar list binds to, and the
 * record of accounts signed in by process. The service is created on the UI thread; changes run
 * through that thread's synchronization context, so the bound list and the InstanceChanged
 * handlers always see the UI thread. Removed carries the removed instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信实例管理服务
    /// </summary>
    public class WeChatInstanceManagerService : IWeChatInstanceManagerService
    {
        /// <summary>
        /// The same collection object is handed to every caller and bound by the avatar list, so it
        /// is only changed inside OnUiThread and never replaced; a new collection would leave
        /// existing bindings on the old one.
        /// </summary>
        private readonly ObservableCollection<WeChatInstance> _instances = new ObservableCollection<WeChatInstance>();
        /// <summary>
        /// Maps each WxId to the process it last signed in on. A second sign-in of the same WxId
        /// overwrites the pid rather than adding an entry. It is guarded by _accountsLock, not by
        /// the UI thread, so these methods can run from any thread.
        /// </summary>
        private readonly Dictionary<string, int> _loggedInAccounts = new Dictionary<string, int>();
        private readonly object _accountsLock = new object();
        /// <summary>
        /// Captured once, on whatever thread constructs the service. If that thread has no context
        /// this is null, and OnUiThread then runs work directly on the calling thread.
        /// </summary>
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public event EventHandler<WeChatInstanceChangedEventArgs>? InstanceChanged;

        public ObservableCollection<WeChatInstance> GetWeChatInstances() => _instances;

        public WeChatInstance? FindWeChatInstance(int processId)
        {
            // The search is marshalled like a change, so it never enumerates the list while the UI
            // thread is adding or removing. An unknown pid yields null.
            return OnUiThread(() => _instances.FirstOrDefault(i => i.ProcessId == processId));
        }

        public void AddWeChatInstance(int processId, string? wxId, bool isOnline, WeChatLaunchSource launchSource)
        {
            OnUiThread(() =>
            {
                // A pid that is already listed is ignored without raising any event, so repeated
                // adds for one process are harmless.
                if (_instances.Any(i => i.ProcessId == processId)) return;
                // Every new instance starts with the placeholder nickname and default avatar path
                // until account info replaces them.
                var instance = new WeChatInstance
                {
                    ProcessId = processId,
                    WxId = wxId,
                    IsOnline = isOnline,
                    LaunchSource = launchSource,
                    Nickname = "微信用户",
                    AvatarPath = "/Resources/Images/default_avatar.png"
                };
                _instances.Add(instance);
                Raise(WeChatInstanceChangeType.Added, instance);
            });
        }

        public void RemoveWeChatInstance(int processId)
        {
            OnUiThread(() =>
            {
                var instance = _instances.FirstOrDefault(i => i.ProcessId == processId);
                if (instance == null) return;
                _instances.Remove(instance);
                // Raised after removal, so handlers receive an instance that is no longer in the
                // list.
                Raise(WeChatInstanceChangeType.Removed, instance);
            });
        }

        public void TriggerInstanceUpdate(WeChatInstance? instance)
        {
            // Updated is raised even when instance is null, so handlers must accept a null
            // Instance.
            OnUiThread(() => Raise(WeChatInstanceChangeType.Updated, instance));
        }

        public void ClearAllInstances()
        {
            // Clearing raises the collection's own reset notification for bindings, but no
            // InstanceChanged event.
            OnUiThread(() => _instances.Clear());
        }

        public void AddLoggedInAccount(string wxId, int processId)
        {
            lock (_accountsLock)
            {
                _loggedInAccounts[wxId] = processId;
            }
        }

        public List<string> GetLoggedInAccounts()
        {
            lock (_accountsLock)
            {
                // Returns a copied list, so the caller can iterate it after the lock is released.
                return _loggedInAccounts.Keys.ToList();
            }
        }

        public void RemoveLoggedInAccount(string wxId)
        {
            lock (_accountsLock)
            {
                _loggedInAccounts.Remove(wxId);
            }
        }

        public void ClearLoggedInAccounts()
        {
            lock (_accountsLock)
            {
                _loggedInAccounts.Clear();
            }
        }

        /// <summary>
        /// 从已登录账号记录中重建实例（进程仍在运行的账号）
        /// </summary>
        public IEnumerable<WeChatInstance> GetLoggedInInstances()
        {
            List<KeyValuePair<string, int>> accounts;
            lock (_accountsLock)
            {
                // Only the copy is taken under the lock; the instances are built outside it. They
                // are new objects carrying only pid, WxId and IsOnline, not the objects held in
                // _instances.
                accounts = _loggedInAccounts.ToList();
            }
            return accounts.Select(a => new WeChatInstance { ProcessId = a.Value, WxId = a.Key, IsOnline = true }).ToList();
        }

        private void Raise(WeChatInstanceChangeType changeType, WeChatInstance? instance)
        {
            InstanceChanged?.Invoke(this, new WeChatInstanceChangedEventArgs { ChangeType = changeType, Instance = instance });
        }

        /// <summary>
        /// Adapts an Action to the Func overload by returning a dummy 0.
        /// </summary>
        private void OnUiThread(Action action) => OnUiThread(() => { action(); return 0; });

        private T OnUiThread<T>(Func<T> func)
        {
            // With no captured context, or when already on the UI thread, func runs inline without
            // a marshalling round trip.
            if (_uiContext == null || _uiContext == SynchronizationContext.Current)
            {
                return func();
            }
            T result = default!;
            // Send blocks the caller until func has run on the UI thread, so result is assigned
            // before it is returned.
            _uiContext.Send(_ => result = func(), null);
            return result;
        }
    }
}
