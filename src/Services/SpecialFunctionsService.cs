using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using WelvaNia.Models.App;
using WelvaNia.Models.Backend;
using WelvaNia.Models.Backend.API;
using Unit = System.Reactive.Unit;

namespace WelvaNia.Services;

/// <summary>
/// The special functions of the vehicle that FlasherService read last. The list is refilled,
/// not replaced, from each vehicle configuration that the given stream delivers, so bindings to it
/// stay valid.
/// </summary>
public class SpecialFunctionsService
{
    public SpecialFunctionsService(IObservable<VehicleConfigResponseType> vehicleConfigs)
    {
        vehicleConfigs.Subscribe(vehicleConfig =>
        {
            Special_func_list.Clear();
            foreach (var function in vehicleConfig.SpecialFunctionsTable ?? [])
                Special_func_list.Add(function);
            Serilog.Log.Debug($"Special functions of {vehicleConfig.VIN}: {Special_func_list.Count}");
        });
    }

    public BindingList<BackendSpecialFunctionType> Special_func_list { get; } = [];

    public bool GetSpecialFunctionsVisibility() => Special_func_list.Count != 0;

    /// <summary>
    /// Runs one special function: its states are passed on with SpecialFunctionActive set while it
    /// runs, and its last state follows once more with the flag cleared when it ends or fails.
    /// ContinueSubject is the caller's, which the function's producer waits on; it is left open.
    /// </summary>
    public IObservable<UIControlElementsType> ExecuteSpecialFunction(IObservable<UIControlElementsType> Specialfunction, Subject<Unit> ContinueSubject)
    {
        return Observable.Create<UIControlElementsType>(observer =>
        {
            var last = new UIControlElementsType();
            void End()
            {
                last.SpecialFunctionActive = false;
                observer.OnNext(last);
            }
            return Specialfunction.Subscribe(
                state =>
                {
                    state.SpecialFunctionActive = true;
                    last = state;
                    observer.OnNext(state);
                },
                ex =>
                {
                    End();
                    observer.OnError(ex);
                },
                () =>
                {
                    End();
                    observer.OnCompleted();
                });
        });
    }
}
