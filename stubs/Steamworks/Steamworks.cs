// Stand-in for Steamworks.NET (not its code): a machine where Steam is not running. Init fails, there is no
// user and no ticket, no DLC is owned, and no callback is ever queued.
using System;
using System.IO;

namespace Steamworks
{
    public struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0u);

        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }
    }

    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public struct CGameID
    {
        public ulong m_GameID;

        public CGameID(AppId_t nAppID)
        {
            m_GameID = nAppID.m_AppId;
        }
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0u);

        public uint m_HAuthTicket;

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object other) => other is HAuthTicket t && Equals(t);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket != y.m_HAuthTicket;
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
    }

    // Callback payloads, with the fields the game reads.
    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public struct DlcInstalled_t
    {
        public AppId_t m_nAppID;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    /// <summary>A registered handler. Steam is not running, so nothing is ever dispatched to it.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate m_Func;

        private Callback(DispatchDelegate func)
        {
            m_Func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public void Dispose()
        {
            m_Func = null;
        }
    }

    public static class SteamAPI
    {
        /// <summary>Fails: the stand-in machine has no running Steam client.</summary>
        public static bool Init()
        {
            return false;
        }

        /// <summary>
        /// Steam's documented rule: true (the caller should quit so Steam relaunches it) unless the app id is
        /// invalid or a steam_appid.txt file sits beside the executable.
        /// </summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            if (unOwnAppID.m_AppId == AppId_t.Invalid.m_AppId)
            {
                return false;
            }
            return !File.Exists(Path.Combine(AppContext.BaseDirectory, "steam_appid.txt"));
        }

        /// <summary>Nothing is queued while Steam is not running, so nothing fires.</summary>
        public static void RunCallbacks()
        {
        }

        public static void Shutdown()
        {
        }
    }

    internal static class SteamGuard
    {
        // Steamworks.NET throws this when its API is called without a successful Init.
        internal static void RequireInit()
        {
            throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            SteamGuard.RequireInit();
            return default(CSteamID);
        }

        public static bool BLoggedOn()
        {
            SteamGuard.RequireInit();
            return false;
        }

        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            SteamGuard.RequireInit();
            return HAuthTicket.Invalid;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            SteamGuard.RequireInit();
        }
    }

    public static class SteamApps
    {
        /// <summary>False: with Steam not running no DLC is owned.</summary>
        public static bool BIsDlcInstalled(AppId_t appID)
        {
            return false;
        }

        public static string GetCurrentGameLanguage()
        {
            SteamGuard.RequireInit();
            return "";
        }
    }

    public static class SteamUserStats
    {
        public static bool SetAchievement(string pchName)
        {
            SteamGuard.RequireInit();
            return false;
        }

        public static bool StoreStats()
        {
            SteamGuard.RequireInit();
            return false;
        }
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            SteamGuard.RequireInit();
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            SteamGuard.RequireInit();
            return AppId_t.Invalid;
        }
    }
}
