// Stand-in for the sign-in app and its services: the state it publishes (account, login status,
// device id, kept in memory), the sign-in client reading it, and the identity service. Signing in
// writes account, status and device id; signing out clears them. A token carries both user ids.
using System;
using IXVEVO.UnifiedLogin.Storage;

namespace IXVEVO.UnifiedLogin.Storage
{
    public class AccountInfo
    {
        public string UserId { get; set; }

        public string HorizonUserId { get; set; }

        public string Token { get; set; }
    }

    public abstract class PublisherStorage
    {
        private Action _contentChanged;

        public void RegisterContentChangedEvent(Action handler)
        {
            _contentChanged += handler;
        }

        public void UnregisterContentChangedEvent(Action handler)
        {
            _contentChanged -= handler;
        }

        protected void RaiseContentChanged()
        {
            _contentChanged?.Invoke();
        }
    }

    public class LoginStatusPublisherStorage : PublisherStorage
    {
        private bool _isLoggedIn;

        public static LoginStatusPublisherStorage Instance { get; } = new LoginStatusPublisherStorage();

        public bool GetLoginStatus()
        {
            return _isLoggedIn;
        }

        public void WriteLoginStatus(bool isLoggedIn)
        {
            _isLoggedIn = isLoggedIn;
            RaiseContentChanged();
        }
    }

    public class DeviceIdPublisherStorage : PublisherStorage
    {
        private string _deviceId;

        public static DeviceIdPublisherStorage Instance { get; } = new DeviceIdPublisherStorage();

        public string ReadDeviceIdInfo()
        {
            return _deviceId;
        }

        public void WriteDeviceIdInfo(string deviceId)
        {
            _deviceId = deviceId;
            RaiseContentChanged();
        }
    }

    public class AccountPublisherStorage : PublisherStorage
    {
        private AccountInfo _account;

        public static AccountPublisherStorage Instance { get; } = new AccountPublisherStorage();

        public AccountInfo ReadAccountInfo()
        {
            return _account;
        }

        /// <summary>Publishes the signed-in account with a token issued for it; a null userId signs out.</summary>
        public void WriteAccountInfo(string userId, string horizonUserId)
        {
            _account = userId == null ? null : new AccountInfo { UserId = userId, HorizonUserId = horizonUserId, Token = userId + "|" + horizonUserId };
            RaiseContentChanged();
        }
    }
}

namespace IXVEVO.Omen.Core.Common
{
    public class OCCAuthProvider
    {
        public string UserId => AccountPublisherStorage.Instance.ReadAccountInfo()?.UserId;

        public string GetToken()
        {
            return AccountPublisherStorage.Instance.ReadAccountInfo()?.Token;
        }
    }

    public class OCCCommonStore
    {
    }
}

namespace IXVEVO.Omen.Core.Utilities
{
    public static class HttpRequestHelper
    {
        /// <summary>Reads both ids back out of a token that the sign-in issued; leaves them as they are otherwise.</summary>
        public static void IdentifyHpidUserId(string token, ref string hpidUserId, ref string horizonUserId)
        {
            var ids = (token ?? "").Split('|');
            if (ids.Length == 2)
            {
                hpidUserId = ids[0];
                horizonUserId = ids[1];
            }
        }
    }
}
