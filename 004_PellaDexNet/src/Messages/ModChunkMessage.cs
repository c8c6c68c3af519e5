namespace PellaDex.Net.Messages
{
    // One chunk of a mod — Total is the whole file, Data came from Offset.
    public sealed record ModChunkMessage(string Key, long Total, long Offset, byte[] Data) : NetMessage
    {
        /// <summary>
        /// 262,144 bytes; a 1 MiB mod takes four chunks this size.
        /// </summary>
        public const int MaxData = 256 * 1024;
    }
}
