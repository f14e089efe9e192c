using System.Net.NetworkInformation;

namespace PelnoFen.Core.Common;

/// <summary>Whether the machine has a network connection, updated as the system reports changes.</summary>
public sealed class NetworkMonitor
{
    readonly MutableState<bool> _online = new(NetworkInterface.GetIsNetworkAvailable());

    public NetworkMonitor()
    {
        NetworkChange.NetworkAvailabilityChanged += (_, e) => _online.Value = e.IsAvailable;
    }

    public IState<bool> Online => _online;
}
