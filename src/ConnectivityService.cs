/*
 * Tracks whether the current connection profile reports internet access and raises StatusChanged
 * only when that answer changes. The flag is first probed during type initialization; Start
 * subscribes to network change notifications and probes again, Stop unsubscribes, and each refresh
 * compares against the stored value.
 */
using Windows.Networking.Connectivity;

namespace WinOneShot;

internal static class ConnectivityService
{
    private static volatile bool isOnline = DetectInternetAccess();
    private static bool isStarted;

    public static event Action<bool>? StatusChanged;

    public static bool IsOnline => isOnline;

    public static void Start()
    {
        // Keeps a second Start from attaching the same handler twice.
        if (isStarted)
        {
            return;
        }

        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        isStarted = true;
        Refresh();
    }

    public static void Stop()
    {
        if (!isStarted)
        {
            return;
        }

        NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        isStarted = false;
    }

    private static void OnNetworkStatusChanged(object? sender) => Refresh();

    private static void Refresh()
    {
        var nextValue = DetectInternetAccess();
        if (nextValue == isOnline)
        {
            return;
        }

        isOnline = nextValue;
        StatusChanged?.Invoke(nextValue);
    }

    private static bool DetectInternetAccess()
    {
        try
        {
            return NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel()
                is NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // A probe failure is reported as online rather than offline.
            return true;
        }
    }
}
