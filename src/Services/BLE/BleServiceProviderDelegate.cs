/*
 * Receives Bluetooth LE adapter state changes from Shiny and writes each new state to the console.
 */
using System;
using System.Threading.Tasks;
using Shiny;
using Shiny.BluetoothLE;

namespace WelvaNia.Services.BLE;

public class BleServiceProviderDelegate : BleDelegate
{
    public BleServiceProviderDelegate()
    {

    }
    public override Task OnAdapterStateChanged(AccessState state)
    {
        // The returned task finishes only after the console line is written on a thread-pool
        // thread.
        return Task.Run(() =>
        {
            Console.WriteLine($"BLE Adapter Status New Status: {state}");

        });
    }
}
