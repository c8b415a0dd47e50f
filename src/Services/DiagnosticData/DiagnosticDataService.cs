/*
 * Finds which datalog parameters a vehicle ECU supports, keeps the lists the UI shows, and
 * recomputes their display values on a timer. PollSupportedDataloggingItems asks the ECU over CAN
 * through the flasher service and caches the supported ID list in the database. It then fills the
 * supported and visible lists, with the visible list taken from a saved selection for the VIN when
 * one exists. It also uploads a JSON polling list to the flasher over BLE. This polling must
 * finish before DiagnosticData, EditDataloggingItems or UpdateVisibleItems run, since they read
 * the lists it builds. Changes to the list are pushed through a shared subject, and a 50 ms timer
 * updates each visible item in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.BLE;
using WelvaNia.Services.Public;
using Microsoft.Maui.Storage;
using Serilog;
using System;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Intrinsics.Arm;
using System.Timers;

namespace WelvaNia.Services.DiagnosticData;

/// <summary>
/// Depends only on the two injected services; all other state lives in the fields below and is
/// replaced as each step runs.
/// </summary>
class DiagnosticDataService(IDatabaseService DatabaseService, IBleServiceShiny bleService) : IDiagnosticDataService
{
    private readonly IDatabaseService m_databaseService = DatabaseService;
    private readonly IBleServiceShiny m_bleService = bleService;

    /// <summary>
    /// The full parameter table from the last vehicle config given to
    /// PollSupportedDataloggingItems. Every other list is filtered from it, so the others keep its
    /// order.
    /// </summary>
    private BindingList<AppDatalogTableType>? allDiagnosticItems;
    /// <summary>
    /// The items whose ID is in the supported ID list, rebuilt by SyncronizeDataLists.
    /// EditDataloggingItems uses it as the full set the user can pick from.
    /// </summary>
    public BindingList<AppDatalogTableType>? SupportedDiagnosticItems { get; set; }
    public BindingList<AppDatalogTableType>? VisibleDiagnosticItems { get; set; } // BindingList => ListView updates               
    /// <summary>
    /// Holds only the SAE items that are visible by default. If SaeSupp is false or parsing fails,
    /// SetDefaults leaves it unchanged, so it keeps an earlier value or stays empty.
    /// </summary>
    BindingList<AppDatalogTableType> DefaultDiagnosticItems = new();
    /// <summary>
    /// Supported IDs from both the SAE and the specific polls. They are cached under VIN, list name
    /// and table hash, so a changed table hash misses the cache and forces a new poll.
    /// </summary>
    List<int>? FullSupportedIDList = new List<int>();
    private VehicleConfigResponseType? m_vehicleConfig;
    private Subject<BindingList<AppDatalogTableType>>? LocalDatalistsubject;
    /// <summary>
    /// Grows by 100 on each timer tick and is never reset here.
    /// </summary>
    public int Timestamp = 0;
    private string? UnitFormat;

    /// <summary>
    /// Interval in milliseconds for TimerEvent. The timer is shared by all subscriptions to
    /// DiagnosticData.
    /// </summary>
    private readonly System.Timers.Timer timer = new System.Timers.Timer(50);
    private FlasherDiagnosticDataType ReceivedLine = new FlasherDiagnosticDataType();
    private MemoryStream? MemoryStream;

    public IObservable<BindingList<AppDatalogTableType>> DiagnosticData()
    {
        // A new subject is made on every call, and EditDataloggingItems and UpdateVisibleItems
        // push through the latest one. Disposing a subscription completes that subject and stops
        // the timer, so pushing afterwards reaches no one.
        LocalDatalistsubject = new Subject<BindingList<AppDatalogTableType>>();

        // Nothing runs until subscription. Each subscriber sets up units and items again and
        // forwards every list later pushed through the subject.
        return Observable.Create<BindingList<AppDatalogTableType>>((observer) =>
        {
            Log.Debug("DiagnosticData Subscribe Triggered");
            // The unit format must be read before InitializeDiagnosticItems, which picks each
            // item's unit index from it. VisibleDiagnosticItems must already be filled by
            // SyncronizeDataLists.
            GetUnitFormat();
            InitializeDiagnosticItems();
            InitTimer();
            LocalDatalistsubject.Subscribe(s_obs =>
            {
                observer.OnNext(s_obs);
            });

            // Emits the current list at once, so a subscriber does not wait for the next edit.
            observer.OnNext(VisibleDiagnosticItems);

            return Disposable.Create(() =>
            {
                LocalDatalistsubject.OnCompleted();
                timer.Elapsed -= TimerEvent;
                timer.Enabled = false;
            });
        });
    }

    /// <summary>
    /// The async lambda does the whole poll when subscribed. The same UIControl instance is mutated
    /// and emitted again for each progress step.
    /// </summary>
    public IObservable<UIControlElementsType> PollSupportedDataloggingItems(VehicleConfigResponseType VehicleConfig, FlasherService flasherService, bool forcePolling = false)
    {
        return Observable.Create<UIControlElementsType>(async observer =>
        {
            try
            {
                m_vehicleConfig = VehicleConfig;
                var UIControl = new UIControlElementsType()
                {
                    ProcessName = "Polling",
                    ButtonVisible = false,
                    SpecialFunctionActive = true,
                    ProgressBarVisble = true,
                    Message = "Polling for Supported parameters. Please wait!",
                    ProgressStr = ""
                };
                List<int> SpecificSupportedIDList;

                observer.OnNext(UIControl);
                // With no datalog table there is nothing to test. The error is reported and the
                // sequence completes without polling.
                if (m_vehicleConfig?.AppDatalogTable != null)
                    allDiagnosticItems = new BindingList<AppDatalogTableType>(m_vehicleConfig?.AppDatalogTable);                
                else
                {
                    await flasherService.ErrorHandler.HandleError("No Datalogging Parameters Found!", true);
                    observer.OnCompleted();
                    return;
                }

                // Fetch General Supported Parameters from DataBase 
                FullSupportedIDList = await m_databaseService.GetDatabaseObject(m_vehicleConfig.VIN + nameof(FullSupportedIDList) + m_vehicleConfig.AppDatalogTableHash, FullSupportedIDList.GetType()) as List<int>;
                
                // The ECU is polled only when nothing is cached for this VIN and table hash, or
                // when forcePolling is true. The merged result is saved back under the same key.
                if (FullSupportedIDList == null || forcePolling)
                {
                   var SupportedSaeParameters = new List<int>();

                    // Only the SaeSupp flag of the first DataLogPar in the first CU table decides
                    // whether the SAE support bitmaps are requested.
                    if (m_vehicleConfig.CUTable[0].DataLogPar.First().SaeSupp == true)
                    {
                        SupportedSaeParameters = await RequestIDListOfSupportedSAEParameters(flasherService);
                        Log.Debug($"Number of Supported SAE Parameters {SupportedSaeParameters.Count}");
                    }

                    SpecificSupportedIDList = new List<int>();

                    // The specific poll sends one request per non-SAE item, so it is skipped when
                    // the table holds only SAE items.
                    if (allDiagnosticItems.Any(x => x.Ecu_type != "SAE_STD"))
                        SpecificSupportedIDList = await PollSupportedSpecificIDList(flasherService);

                    // SAE IDs come first, then specific IDs. The order does not affect the lists
                    // built later, which follow the table order.
                    FullSupportedIDList = SupportedSaeParameters.Concat(SpecificSupportedIDList).ToList();

                    await m_databaseService.SaveObject(m_vehicleConfig.VIN + nameof(FullSupportedIDList) + m_vehicleConfig.AppDatalogTableHash, FullSupportedIDList);
                }
                
                // An empty ID list is reported as an error. The lists are then not rebuilt and no
                // file is uploaded, but progress still reaches 100 %.
                if (FullSupportedIDList.Count != 0)
                {
                    await SyncronizeDataLists(FullSupportedIDList);
                    var DatalogueFileContent = await BuildDiagnosticFileListForFlasher(FullSupportedIDList);   
                    await m_bleService.UploadFileToFlasherTrueReactive(DatalogueFileContent, WelvaNia.Services.BLE.BleServiceDataTypes.FlasherFileType.DIAGNOSTIC_LIST_FILE);
                }
                else
                {
                    await flasherService.ErrorHandler.HandleError("ECU does not Support any known diagnostic data", true);                   
                }

                UIControl.Progress = 1d;
                UIControl.ProgressStr = "100 %";
                observer.OnNext(UIControl);

                // A local function that adds to SpecificSupportedIDList and UIControl from the
                // outer scope. An item counts as supported only if the ECU answers with the
                // positive response byte for its request.
                async Task<List<int>> PollSupportedSpecificIDList(FlasherService flasherService)
                {
                    var SpecificDatalogItems = allDiagnosticItems!.Where(x => x.Ecu_type != "SAE_STD");

                    int i = 1;
                    foreach (var item in SpecificDatalogItems)
                    {
                        List<byte> TxData = new();

                        switch (item.Transmission_Type)              
                        {
                            case TransmissionType.REQUESTBYID:

                                // DSI is cut to two bytes and reversed into big-endian order on a
                                // little-endian host. For example, DSI 0x1234 gives the request 22
                                // 12 34, sent on 0x7E0 with the reply read from 0x7E8.
                                var DSI = BitConverter.GetBytes((short)item.DSI);
                                Array.Reverse( DSI );

                                TxData.Add(0x22);
                                TxData.AddRange(DSI);

                                var Response_REQUESTBYID = await flasherService.SendCustomCANMessage(TxAddr: 0x7E0,
                                                                                                      CanData: TxData,
                                                                                                      RxAddr: 0x7E8,
                                                                                                      WithResponse: true,
                                                                                                      CanMsgType.USDT);

                                if(Response_REQUESTBYID.RxData != null)
                                {
                                    // A positive reply to service 0x22 starts with 0x22 + 0x40 =
                                    // 0x62. A negative reply or no RxData leaves the item
                                    // unsupported.
                                    if (Response_REQUESTBYID.RxData.ToArray()[0] == 0x62)
                                        SpecificSupportedIDList.Add(item.ID);
                                }

                                break;

                            case TransmissionType.REQUESTBYADRESS:

                                // Unlike the by-ID case, DSI is not cast here, so the address
                                // bytes are taken at DSI's full width and then reversed.
                                var DSIa = BitConverter.GetBytes(item.DSI);
                                Array.Reverse(DSIa);

                                TxData.Add(0x23);
                                TxData.AddRange(DSIa);

                                var Response_REQUESTBYADRESS = await flasherService.SendCustomCANMessage(TxAddr: 0x7E0,
                                                                                                          CanData: TxData,
                                                                                                          RxAddr: 0x7E8,
                                                                                                          WithResponse: true,
                                                                                                          CanMsgType.USDT);

                                if (Response_REQUESTBYADRESS.RxData != null)
                                {
                                    // A positive reply to service 0x23 starts with 0x23 + 0x40 =
                                    // 0x63.
                                    if (Response_REQUESTBYADRESS.RxData.ToArray()[0] == 0x63)
                                        SpecificSupportedIDList.Add(item.ID);
                                }

                                break;

                            // Broadcast items are never requested and never added to the supported
                            // list, but they still advance the progress bar.
                            case TransmissionType.BROADCAST:
                                break;
                        }

                        // update progress bar
                        var progress = (double)(i) / SpecificDatalogItems.Count();
                        // The fraction is shown with one decimal. For example, item 3 of 8 gives
                        // 0.375, shown as "37.5 %". The Count() call enumerates the filter again
                        // on every pass.
                        UIControl.ProgressStr = string.Format("{0:0.0}", progress * 100).PadLeft(3) + " %";
                        UIControl.Progress = progress;
                        UIControl.ProgressBarVisble = true;
                        observer.OnNext(UIControl);

                        // update counter
                        i++;
                    }
                    Log.Debug($"Number of Specific Supported Parameters {SpecificSupportedIDList.Count}");

                    return SpecificSupportedIDList;
                }
            }
            catch (Exception ex)
            {
                // The error is reported without the second flag, then passed on to the subscriber.
                await flasherService.ErrorHandler.HandleError(ex,false);
                observer.OnError(ex);
            }
        });
    }

    /// <summary>
    /// Sends OBD service 01 with PIDs 00, 20, 40 and 60 on the functional address 0x7DF and reads
    /// only replies from 0x7E8. Each reply is a bitmap of the next 32 PIDs.
    /// </summary>
    private async Task<List<int>> RequestIDListOfSupportedSAEParameters(FlasherService flasherService)
    {
        var sae1_20response = await flasherService.SendCustomCANMessage(TxAddr: 0x7DF,
                                                                          CanData: [0x01, 0x00],
                                                                         RxAddr: 0x7E8,
                                                                          WithResponse: true,
                                                                          CanMsgType.USDT);

        var sae21_40response = await flasherService.SendCustomCANMessage(0x7DF,
                                                                          CanData: [0x01, 0x20],
                                                                          RxAddr: 0x7E8,
                                                                          WithResponse: true,
                                                                          CanMsgType.USDT);

        var sae41_60response = await flasherService.SendCustomCANMessage(0x7DF,
                                                                          CanData: [0x01, 0x40],
                                                                          RxAddr: 0x7E8,
                                                                          WithResponse: true,
                                                                          CanMsgType.USDT);

        var sae61_80response = await flasherService.SendCustomCANMessage(0x7DF,
                                                                          CanData: [0x01, 0x60],
                                                                          RxAddr: 0x7E8,
                                                                          WithResponse: true,
                                                                          CanMsgType.USDT);

        // Each reply to service 01 starts with the echoed mode byte plus 0x40 and the requested
        // PID, so skipping two bytes leaves the four-byte support bitmap. A block with no reply
        // counts as no PID supported.
        var resString1 = sae1_20response.RxData?.Skip(2).ToArray() ?? new byte[4];
        var resString2 = sae21_40response.RxData?.Skip(2).ToArray() ?? new byte[4];
        var resString3 = sae41_60response.RxData?.Skip(2).ToArray() ?? new byte[4];
        var resString4 = sae61_80response.RxData?.Skip(2).ToArray() ?? new byte[4];

        // Reversing makes BitConverter on a little-endian host read the first reply byte as the
        // most significant byte.
        Array.Reverse(resString1);
        Array.Reverse(resString2);
        Array.Reverse(resString3);
        Array.Reverse(resString4);

        var list1 = BitConverter.ToUInt32(resString1);
        var list2 = BitConverter.ToUInt32(resString2);
        var list3 = BitConverter.ToUInt32(resString3);
        var list4 = BitConverter.ToUInt32(resString4);

        uint bitmask = 0x00000000u;
        var bitlist = new List<bool>();

        // Bit 31 - i goes to index i, so the 128 entries are indexed PID - 1 across the four
        // blocks. For example, a first byte of 0x80 gives list1 0x80000000, so bitlist[0] is true
        // and PID 01 is supported. Here 1 << 31 is the negative int that casts to 0x80000000.
        for (int i = 0; i <= 31; i++)
        {
            bitmask = (uint)(1 << (31 - i));
            if ((list1 & bitmask) == bitmask)
                bitlist.Add(true);
            else
                bitlist.Add(false);
        }

        for (int i = 0; i <= 31; i++)
        {
            bitmask = (uint)(1 << (31 - i));
            if ((list2 & bitmask) == bitmask)
                bitlist.Add(true);
            else
                bitlist.Add(false);
        }

        for (int i = 0; i <= 31; i++)
        {
            bitmask = (uint)(1 << (31 - i));
            if ((list3 & bitmask) == bitmask)
                bitlist.Add(true);
            else
                bitlist.Add(false);
        }

        for (int i = 0; i <= 31; i++)
        {
            bitmask = (uint)(1 << (31 - i));
            if ((list4 & bitmask) == bitmask)
                bitlist.Add(true);
            else
                bitlist.Add(false);
        }

        // For SAE items, DSI is taken as the PID. It must be between 1 and 128, or the index into
        // bitlist throws.
        return allDiagnosticItems!.ToList().Where(x => x.Ecu_type == "SAE_STD")
                                           .Where(x => bitlist[x.DSI - 1] == true)
                                           .Select(x => x.ID)
                                           .ToList();
    }

    private void GetUnitFormat()
    {
        // Falls back to "metric" when no preference has been stored.
        UnitFormat = Preferences.Get("unitFormat", "metric");
    }

    /// <summary>
    /// In the code, index 0 is the metric unit and 1 is the imperial one. Any other format string
    /// leaves UnitIndex as it is.
    /// </summary>
    private void InitializeDiagnosticItems()
    {
        foreach (var item in VisibleDiagnosticItems!)
        {
            if (UnitFormat == "metric" && item.UnitIndex == 1)
                item.UnitIndex = 0;
            else if (UnitFormat == "imperial" && item.UnitIndex == 0)
                item.UnitIndex = 1;

            // An item with one unit is forced to index 0. There must be at least one entry, or the
            // index throws.
            if (item.Unit.Length > 1)
                item.VisibleUnit = item.Unit[item.UnitIndex];
            else
            {
                item.UnitIndex = 0;
                item.VisibleUnit = item.Unit[item.UnitIndex];
            }
            // The values 99999999 and -99999999 mean "no limit set" and are replaced by the gauge
            // bounds. This happens before TimerEvent converts the limits.
            if (item.MaxWarningValue == 99999999)
                item.MaxWarningValue = item.Metric_gauge_max;

            if (item.MinWarningValue == -99999999)
                item.MinWarningValue = item.Metric_gauge_min;                       
        }
    }

    /// <summary>
    /// Checking Enabled stops a second subscriber from adding the handler twice while the timer
    /// runs. Disposing a subscription removes the handler and stops the timer.
    /// </summary>
    private void InitTimer()
    {
        if (!timer.Enabled)
        {
            timer.Elapsed += TimerEvent;
            timer.AutoReset = true;
            timer.Enabled = true;
        }
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so items are changed off the UI
    /// thread. Each raw value goes up by one and wraps to 0 when it reaches 255.
    /// </summary>
    private void TimerEvent(object sender, ElapsedEventArgs e)
    {
        Timestamp += 100;

        foreach (var item in VisibleDiagnosticItems!)
        {
            item.Raw_value = item.Raw_value + 1;
            if (item.Raw_value == 255)
                item.Raw_value = 0;

            if (item.VisibleUnit.UnitName != "enum")
            {
                // Scaling has two steps. For example, raw 100 with factor 0.5, offset -40 and
                // Adj_point 1 gives 10.0. A unit with factor 1.8, offset 32 and U_adj_point 1 then
                // gives 50.0.
                item.Value = Math.Round((item.Raw_value * item.Factor + item.Offset), item.Adj_point);               

                if (item.VisibleUnit.U_adj_point != -1)
                    item.Value = Math.Round(item.Value * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset, item.VisibleUnit.U_adj_point);
                else
                    item.Value = item.Value * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset;
              
                // The gauge bounds are converted in the same way, so the clamp below compares
                // values in the displayed unit.
                if (item.VisibleUnit.U_adj_point != -1)
                {
                    item.MinValueAfterUnitConv = Math.Round(item.Metric_gauge_min * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset, item.VisibleUnit.U_adj_point);
                    item.MaxValueAfterUnitConv = Math.Round(item.Metric_gauge_max * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset, item.VisibleUnit.U_adj_point);
                }
                else
                {
                    item.MinValueAfterUnitConv = item.Metric_gauge_min * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset;
                    item.MaxValueAfterUnitConv = item.Metric_gauge_max * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset;
                }
                if (item.Value <= item.MinValueAfterUnitConv)
                    item.Value = item.MinValueAfterUnitConv;

                if (item.Value >= item.MaxValueAfterUnitConv)
                    item.Value = item.MaxValueAfterUnitConv;         
               
                // Warning limits are converted without rounding. A value exactly at a limit does
                // not raise the warning.
                item.MaxWarningValueVisible = item.MaxWarningValue * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset;
                item.MinWarningValueVisible = item.MinWarningValue * item.VisibleUnit.U_factor + item.VisibleUnit.U_offset;

                if (item.Value < item.MinWarningValueVisible || item.Value > item.MaxWarningValueVisible)
                    item.WarningActive = true;
                else
                    item.WarningActive = false;
                
                // This writes to the shared unit object, so "none" is cleared once and stays empty
                // for every later tick.
                if (item.VisibleUnit.UnitName == "none")
                    item.VisibleUnit.UnitName = string.Empty;

                if (item.VisibleUnit.U_adj_point != -1)
                    item.StrValue = item.Value.ToString($"F{item.VisibleUnit.U_adj_point}");
                else
                    item.StrValue = item.Value.ToString($"F{item.Adj_point}");
            }
            else
            {
                // Enum items skip scaling and show the raw value, with the gauge bounds used as
                // they are.
                item.MinValueAfterUnitConv = item.Metric_gauge_min;
                item.MaxValueAfterUnitConv = item.Metric_gauge_max;
                item.MaxWarningValue = item.Metric_gauge_max;
                item.MinWarningValue = item.Metric_gauge_min;

                if (item.Data_text.Contains('#'))
                {
                    // Data_text is split on '#' and the segment holding "0x" plus the raw value in
                    // two upper-case hex digits is chosen. For example, raw 10 matches a segment
                    // "0x0A Open", which gives "Open". With no match, Enum_text becomes null.
                    item.Enum_text = item.Data_text.Split('#').ToList().Find(x => x.Contains("0x" + item.Raw_value.ToString("X2")))?.Replace("0x" + item.Raw_value.ToString("X2"), "").Trim();
                }

                item.Value = item.Raw_value;
            }
        }
    }

    /// <summary>
    /// Writes Raw_value from a buffer of 1, 2 or 4 bytes. Any other length, including 0, leaves
    /// Raw_value unchanged.
    /// </summary>
    private static void BytesToIntConversion(AppDatalogTableType item, byte[] buffer)
    {
        int length = buffer.Length;

        switch (length)
        {
            case 0: { break; }
            case 1:
                {
                    // A signed single byte 0xFF becomes -1, and an unsigned one becomes 255.
                    if (item.Signed)
                        item.Raw_value = (sbyte)buffer[0];
                    else
                        item.Raw_value = buffer[0];
                    break;
                }
            case 2:
                {
                    ushort value;

                    // On a little-endian host, swapping gives big-endian order. For example, bytes
                    // 01 02 give 258, and a signed 0xFFFE becomes -2.
                    if (item.Bigendian)
                        value = BitConverter.ToUInt16([buffer[1], buffer[0]]);
                    else
                        value = BitConverter.ToUInt16([buffer[0], buffer[1]]);

                    if (item.Signed)
                        item.Raw_value = (short)value;
                    else
                        item.Raw_value = value;
                    break;
                }

            case 4:
                {
                    uint value;

                    if (item.Bigendian)
                        value = BitConverter.ToUInt32(new[] { buffer[3], buffer[2], buffer[1], buffer[0] }, 0);
                    else
                        value = BitConverter.ToUInt32(new[] { buffer[0], buffer[1], buffer[2], buffer[3] }, 0);

                    if (item.Signed)
                        item.Raw_value = (int)value;
                    else
                        item.Raw_value = (int)value;
                    break;
                }

            default: break;
        }
    }

    /// <summary>
    /// Builds one JSON array entry per supported item, in table order and with lower-case property
    /// names. The UTF-8 bytes are what PollSupportedDataloggingItems uploads as the diagnostic list
    /// file.
    /// </summary>
    public async Task<byte[]> BuildDiagnosticFileListForFlasher(List<int> fullSupportedIDlist)
    {
        Log.Debug("BuildDiagnosticFileListForFlasher");

        // The flasher polls each supported item with these parameters; a JSON list of them is
        // the diagnostic list file.
        var pollingList = allDiagnosticItems!.Where(x => fullSupportedIDlist.Contains(x.ID))
                                             .Select(x => new
                                             {
                                                 id = x.ID,
                                                 ecu_type = x.Ecu_type,
                                                 transmission_type = x.Transmission_Type,
                                                 dsi = x.DSI,
                                                 bitshift = x.Bitshift,
                                                 resp_len = x.Resp_len,
                                                 mask = x.Mask,
                                                 bigendian = x.Bigendian,
                                                 signed = x.Signed
                                             });

        await Task.Delay(1);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(pollingList);
    }

    /// <summary>
    /// Supported items are filtered from the full table by ID. The visible list starts as the
    /// defaults and is replaced by a non-empty selection saved under the VIN.
    /// </summary>
    private async Task SyncronizeDataLists(List<int> FullSupportedIDList)
    {      
        Log.Debug($"ItemIDs Supported by ECU : {FullSupportedIDList.Count()}");
        // Supported Diagnostic Items
        SupportedDiagnosticItems = new BindingList<AppDatalogTableType> { };

        foreach (var item in allDiagnosticItems!)
        {
            if (FullSupportedIDList.Contains(item.ID))
                SupportedDiagnosticItems.Add(item);
        }

        Log.Debug($"Supported Diagnostic Items : {SupportedDiagnosticItems.Count()}");
        // Must be set before GetLastVisiblefromDatabase, which takes the stored type from this
        // list.
        VisibleDiagnosticItems = new BindingList<AppDatalogTableType>(SetDefaults());

        Log.Debug($"Default Visible Diagnostic Items : {VisibleDiagnosticItems.Count()}");

        // is there a previous selection in database?
        var (Success, FromDatabase) = await GetLastVisiblefromDatabase();
        // The saved selection is keyed by VIN alone, not by table hash, so it is kept even when
        // the table changes.
        if (Success == true)
        {
            VisibleDiagnosticItems = FromDatabase; // BindingList = > ListView updates -> when bindinglist is created
            Log.Debug($"Final Visible Diagnostic Items : {VisibleDiagnosticItems.Count()}");
        }
    }

    private async Task<Tuple<bool, BindingList<AppDatalogTableType>?>> GetLastVisiblefromDatabase()
    {
        var bSuccess = false;

        var FromDatabase = await m_databaseService.GetDatabaseObject(m_vehicleConfig.VIN, VisibleDiagnosticItems.GetType()) as BindingList<AppDatalogTableType>;
        // An empty stored list counts as no selection, so the defaults stay.
        if (FromDatabase != null && FromDatabase.Count != 0)
            bSuccess = true;

        return new Tuple<bool, BindingList<AppDatalogTableType>?>(bSuccess, FromDatabase);
    }

    /// <summary>
    /// Returns the default SAE items followed by every supported non-SAE item. Setting IsVisible on
    /// the SAE items is a side effect on the shared item objects.
    /// </summary>
    private BindingList<AppDatalogTableType> SetDefaults()
    {
        var DataLogPar = m_vehicleConfig.CUTable[0].DataLogPar.ToList();

        if (DataLogPar.FirstOrDefault().SaeSupp == true)
        {
            try
            {
                // Each string loses its first character and the rest is read as hex. For example,
                // a remainder of "80000000" sets bit 31, so PID 01 becomes visible by default.
                var list1 = Convert.ToUInt32(DataLogPar.FirstOrDefault().AppSaeStdVsb0.Remove(0, 1), 16);
                var list2 = Convert.ToUInt32(DataLogPar.FirstOrDefault().AppSaeStdVsb20.Remove(0, 1), 16);
                var list3 = Convert.ToUInt32(DataLogPar.FirstOrDefault().AppSaeStdVsb40.Remove(0, 1), 16);
                var list4 = Convert.ToUInt32(DataLogPar.FirstOrDefault().AppSaeStdVsb60.Remove(0, 1), 16);
                uint bitmask = 0x00000000u;
                var bitlist = new List<bool> { };

                // Uses the same bitmap layout as RequestIDListOfSupportedSAEParameters: index i
                // holds bit 31 - i of its block, indexed PID - 1.
                for (int i = 0; i <= 31; i++)
                {
                    bitmask = (uint)(1 << (31 - i));
                    if ((list1 & bitmask) == bitmask)
                        bitlist.Add(true);
                    else
                        bitlist.Add(false);
                }

                for (int i = 0; i <= 31; i++)
                {
                    bitmask = (uint)(1 << (31 - i));
                    if ((list2 & bitmask) == bitmask)
                        bitlist.Add(true);
                    else
                        bitlist.Add(false);
                }

                for (int i = 0; i <= 31; i++)
                {
                    bitmask = (uint)(1 << (31 - i));
                    if ((list3 & bitmask) == bitmask)
                        bitlist.Add(true);
                    else
                        bitlist.Add(false);
                }

                for (int i = 0; i <= 31; i++)
                {
                    bitmask = (uint)(1 << (31 - i));
                    if ((list4 & bitmask) == bitmask)
                        bitlist.Add(true);
                    else
                        bitlist.Add(false);
                }

                // bitlist includes sae supported under SAE NORM
                // create defaults 
                var sae = SupportedDiagnosticItems.ToList().Where(x => x.Ecu_type == "SAE_STD")
                                                            .Select(x => { x.IsVisible = bitlist[x.DSI - 1]; return x; });

                // The Select runs lazily, so IsVisible is only written when this ToList enumerates
                // it.
                DefaultDiagnosticItems = new BindingList<AppDatalogTableType>(sae.Where(x => x.IsVisible == true).ToList());
            }
            catch (Exception ex)
            {
                // A parse or index failure is only logged. The merge below then uses the previous
                // DefaultDiagnosticItems.
                Log.Error(ex, "Exception occured");
            }
        }     
        // remove SAE_STD from supported items
        var SpecificDiagnosticItems = SupportedDiagnosticItems.Where(x => x.Ecu_type != "SAE_STD");

        // and add to defaults 
        var DefaultDiagnosticItemsAfterMerge = DefaultDiagnosticItems.Concat(SpecificDiagnosticItems);

        // return defaults; DefaultDiagnosticItems keeps the SAE defaults alone
        return new BindingList<AppDatalogTableType>(DefaultDiagnosticItemsAfterMerge.ToList());
    }

    /// <summary>
    /// Rebuilds the visible list as every supported item, with IsVisible marking the current
    /// selection, so the UI can show all choices. UpdateVisibleItems later keeps only the marked
    /// ones. With restoredefaults, the selection becomes the defaults.
    /// </summary>
    public async void EditDataloggingItems(bool restoredefaults)
    {
        if (restoredefaults)
            VisibleDiagnosticItems = new BindingList<AppDatalogTableType>(SetDefaults());

        // The selection is copied first, because the next line replaces VisibleDiagnosticItems
        // with the supported list.
        var visibleselected = new BindingList<AppDatalogTableType>(VisibleDiagnosticItems);
        VisibleDiagnosticItems = new BindingList<AppDatalogTableType>(SupportedDiagnosticItems);

        foreach (var item in VisibleDiagnosticItems)
        {
            bool item_visible = false;
            foreach (var item2 in visibleselected)
            {
                if (item2.ID == item.ID)
                    item_visible = true;
            }
            // Matching is by ID; an item outside the selection is unmarked, whatever flag it had.
            item.IsVisible = item_visible;
        }

        InitializeDiagnosticItems();

        // Pushes through the subject made by the latest DiagnosticData call, which must have been
        // called before.
        LocalDatalistsubject.OnNext(VisibleDiagnosticItems);
    }

    /// <summary>
    /// Sums Resp_len over the visible items. For example, 250 items of 2 bytes give exactly 500,
    /// which still passes; one more byte fails.
    /// </summary>
    private bool ValidateTotalResponseLenght()
    {
        // determines if choosen parameters respond to a single msg
        bool bSuccess = false;        
        int totalResponseBytes = 0;

        foreach (var item in VisibleDiagnosticItems)
        {
            totalResponseBytes = totalResponseBytes + item.Resp_len;
        }

        Log.Debug($"Total response lenght: {totalResponseBytes}");

        if (totalResponseBytes > 500)
            Log.Debug("Too many Items for one bluetooth frame");
        else
        {
            Log.Debug("All responses fit in one Bluetooth frame");
            bSuccess = true;
        }

        return bSuccess;
    }

    /// <summary>
    /// Keeps only the marked items and pushes them to subscribers, even when they are too long. The
    /// selection is saved under the VIN only if its total response length passes, and the result
    /// reports that.
    /// </summary>
    public async Task<bool> UpdateVisibleItems()
    {                   
        VisibleDiagnosticItems = new BindingList<AppDatalogTableType>(VisibleDiagnosticItems?.Where(x => x.IsVisible == true).ToList());            
        LocalDatalistsubject.OnNext(VisibleDiagnosticItems);

        if (ValidateTotalResponseLenght()) 
        {            
            await m_databaseService.SaveObject(m_vehicleConfig.VIN, VisibleDiagnosticItems);
            return true;
        }
        return false;      
    }
}
