using System.Text.Json.Serialization;

namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// A CAN request for the custom CAN characteristic. Its JSON holds "txadr", a response's does
    /// not, which tells the two apart on the shared characteristic.
    /// </summary>
    public class FlasherCustomCanMessage
    {
        [JsonPropertyName("txadr")]
        public int TxAddr { get; set; }
        [JsonPropertyName("rxadr")]
        public int RxAddr { get; set; }
        [JsonPropertyName("txdata")]
        public List<byte> TxData { get; set; } = [];
        [JsonPropertyName("type")]
        public CanMsgType CanMsgType { get; set; }
        [JsonPropertyName("resp")]
        public bool Withresponse { get; set; }
    }

    /// <summary>
    /// A CAN frame received from the address RxAddr.
    /// </summary>
    public class FlasherCustomCanMessageResponse
    {
        [JsonPropertyName("rxadr")]
        public int RxAddr { get; set; }
        [JsonPropertyName("rxdata")]
        public List<byte>? RxData { get; set; }
    }
}
