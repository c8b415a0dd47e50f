/*
 * Declares the diagnostic data contract. It builds a byte payload for the flasher from a list of
 * supported IDs, edits or restores the datalog items and refreshes which are visible, and polls
 * supported items against a vehicle configuration through a FlasherService. It also streams the
 * item list as an observable BindingList, while the delegate carries the same list type with an
 * integer timestamp.
 */
using WelvaNia.Models.App;
using WelvaNia.Models.Backend.API;
using System.ComponentModel;
using DynamicData;

namespace WelvaNia.Services.DiagnosticData;

public delegate void DiagnosticDataUpdatedEventHandler(BindingList<AppDatalogTableType> diagnosticItems,
    int timestamp);

/// <summary>
/// Interface for the Diagnostic Data Service
/// </summary>
internal interface IDiagnosticDataService
{
    public Task<byte[]> BuildDiagnosticFileListForFlasher(List<int> fullsupportedIDlist);

    public void EditDataloggingItems(bool restoredefaults);

    public Task<bool> UpdateVisibleItems();

    public IObservable<UIControlElementsType> PollSupportedDataloggingItems(VehicleConfigResponseType   VehicleConfig,
                                                                            FlasherService flasherService,
                                                                            bool forcepolling = false);

    public IObservable<BindingList<AppDatalogTableType>> DiagnosticData();
}
