using BearWare;

namespace TtCmd
{
    internal static class Rights
    {
        // What a ticked user may send in a classroom channel: voice and channel text.
        public const StreamType Transmit = StreamType.STREAMTYPE_VOICE | StreamType.STREAMTYPE_CHANNELMSG;
    }
}
