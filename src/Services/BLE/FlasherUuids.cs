/*
 * Holds the Bluetooth Low Energy service and characteristic UUID strings as static properties,
 * grouped by service, plus an array of the four service UUIDs. Setters are private and nothing in
 * the class assigns them after initialization, so callers read fixed values through the type name
 * without creating an instance.
 */
namespace WelvaNia.Services.BLE
{
    /// <summary>
    /// With no access modifier at namespace level the class is internal, so only its own assembly
    /// can reach these UUIDs.
    /// </summary>
    class FlasherUuids
    {
        /// <summary>
        /// The constructor is empty and the class has no instance state, so an instance offers
        /// nothing beyond the static members.
        /// </summary>
        public FlasherUuids()
        {
        }

        // UPDATER
        static public string UPDATER_SERVICE_UUID { get; private set; } = "1d017abc-83cf-4365-bccd-c50a2514b0bf";
        /// <summary>
        /// The characteristics below belong to UPDATER_SERVICE_UUID only by their place in this
        /// group. No code here ties a characteristic to its service, so moving a line changes the
        /// implied pairing without any check.
        /// </summary>
        static public string UPDATER_BYTE_CHARACTERISTIC_UUID { get; private set; } = "6136bf8b-da68-4544-9a44-bffab7e18205";
        static public string UPDATER_STATE_CHARACTERISTIC_UUID { get; private set; } = "41ceed4b-e348-4a17-b1e9-6ac02daa1ecf";
        static public string UPDATER_LENGTH_CHARACTERISTIC_UUID { get; private set; } = "41ceed4b-e348-4a17-b1e9-6ac02daa1eda";
        static public string UPDATER_VERSION_CHARACTERISTIC_UUID { get; private set; } = "41ceed4b-e348-4a17-b1e9-6ac02daa1edb";
        static public string CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID { get; private set; } = "aca2724d-c4bd-4bc2-9292-91e321ce8293";


        // STATESERVICE
        static public string STATESERVICE_BLE_SERVICE_UUID { get; private set; } = "b863c50b-173f-4c22-ae86-bacb2e5fc984";
        static public string STATESERVICE_FORCE_CHARACTERISTIC { get; private set; } = "32d053ca-14e0-4fd4-829b-10d06f98bb47";
        static public string STATESERVICE_ABO_CHARACTERISTIC { get; private set; } = "32d053ca-14e0-4fd4-829b-10d06f98bb4d";
        static public string STATESERVICE_COMMAND_CHARACTERISTIC { get; private set; } = "32d053ca-14e0-4fd4-829b-10d06f98bb48";
        static public string STATESERVICE_EVENT_CHARACTERISTIC { get; private set; } = "79e422ad-02f1-40a0-a429-3d05ed213ff1";
        static public string STATESERVICE_MSG_CHARACTERISTIC { get; private set; } = "79e422ad-02f1-40a0-a429-3d05ed213ff3";
        static public string STATESERVICE_FSH_CHARACTERISTIC { get; private set; } = "32d053ca-14e0-4fd4-829b-10d06f98bbdd";
        static public string STATESERVICE_LED_CHARACTERISTIC { get; private set; } = "79e422ad-02f1-40a0-a429-3d05ed213ff4";
        /// <summary>
        /// These two sit in the STATESERVICE group although their names carry other prefixes; the
        /// grouping alone places them here.
        /// </summary>
        static public string LAUNCH_CTRL_SETTINGS_CHARACTERISTIC { get; private set; } = "aca2724d-c4bd-4bc2-9292-91e321ce8292";
        static public string DATASERVICE_CU_FID_CHARACTERISTIC { get; private set; } = "79e422ad-02f1-40a0-a429-3d05ed213fed";

        static public string STATESERVICE_DEBUG_CHARACTERISTIC { get; private set; } = "79e422ad-02f1-40a0-a429-3d05ed213ff2";

        // FLASHSERVICE
        static public string FLASHSERVICE_SERVICE_UUID { get; private set; } = "652ea5f1-3b0c-46a2-ac42-b4d6fcb304e9";
        static public string FLASHSERVICE_BYTE_CHARACTERISTIC_UUID { get; private set; } = "11678049-366e-4994-af82-62d924504917";
        static public string FLASHSERVICE_STATE_CHARACTERISTIC_UUID { get; private set; } = "63d3fe8f-8d6f-4deb-98a5-1865657fc46f";
        static public string FLASHSERVICE_LENGTH_CHARACTERISTIC_UUID { get; private set; } = "94199888-9c9e-427f-932a-489ab7e7a971";

        // DIAGNOSTICS
        static public string DIAGNOSTIC_SERVICE_UUID { get; private set; } = "fdab3880-186c-4ad0-b628-c6b84ce2e5f0"; 
        static public string DIAGNOSTIC_HANDLER_CHARACTERISTIC_UUID { get; private set; } = "4b1f5564-dbfe-49f7-9876-c9681dda0ef2";
        static public string DIAGNOSTIC_DATASTREAM_CHARACTERISTIC_UUID { get; private set; } = "4b1f5564-dbfe-49f7-9876-c9681dda0ef3";
        static public string DIAGNOSTIC_DATAFILE_CHARACTERISTIC_UUID { get; private set; } = "4b1f5564-dbfe-49f7-9876-c9681dda0ef4";
        static public string DIAGNOSTIC_DTC_CHARACTERISTIC_UUID { get; private set; } = "a00037e7-7120-426c-a6eb-83d4c5aeca1a";


        /// <summary>
        /// Static property initializers run in text order, so this array must stay below the four
        /// service properties it reads. Placed above them, it would capture null entries instead of
        /// UUIDs. It holds exactly four service UUIDs, one per group, and no characteristic UUIDs.
        /// </summary>
        static public string[] ALL_SERVICES { get; private set; } = { 
            UPDATER_SERVICE_UUID, STATESERVICE_BLE_SERVICE_UUID, FLASHSERVICE_SERVICE_UUID, DIAGNOSTIC_SERVICE_UUID 
        };



    }




}
