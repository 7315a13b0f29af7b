/*
 * Defines the network contract and a default Register that exposes getActiveNetworks as a client
 * query. Register also forwards each ActiveNetworksChanged event to the client as a notification.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DrasaTra.Networking;

public interface INetworkBridge
{
    event EventHandler<ActiveNetworkChanged> ActiveNetworksChanged;

    List<Network> GetActiveNetworks();

    public void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getActiveNetworks", [], (_) =>
            GetActiveNetworks()
        );

        ActiveNetworksChanged += (object? sender, ActiveNetworkChanged args) =>
        {
            // Change events can be raised from thread-pool tasks and network callbacks, so the
            // notification is sent through the WPF dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                bridge.NotifyClient("ActiveNetworksChanged");
            });
        };
    }
}

public record struct Network(string Name, NetworkType Type);

public record struct ActiveNetworkChanged;
