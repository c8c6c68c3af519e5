/*
 * Records byte offsets of fields inside FFmpeg's native structures, along with numeric enum values
 * and error codes, so those structures can be read by offset without declaring their full layouts.
 * The offsets are tied to the library major versions listed here.
 */
namespace PellaDex.Media.Video;

public static class FfmpegAbi
{
    public const string Version = "9.0.2";
    public const int AvutilMajor = 61;
    public const int AvcodecMajor = 63;
    public const int AvformatMajor = 63;

    // AVFormatContext.
    public const int FormatNbStreams = 44;
    /// <summary>
    /// This is the offset of a pointer to an array of stream pointers, and the count of that array
    /// is at FormatNbStreams.
    /// </summary>
    public const int FormatStreams = 48;

    // AVStream.
    public const int StreamCodecpar = 16;
    public const int StreamTimeBase = 32;

    // AVCodecParameters.
    public const int ParCodecType = 0;
    public const int ParWidth = 72;
    public const int ParHeight = 76;
    public const int ParSampleRate = 152;
    public const int ParChannels = 132;

    // AVFrame.
    public const int FrameData = 0;
    /// <summary>
    /// FrameData and FrameLinesize each start an array indexed by plane, so plane n sits at the
    /// base offset plus n times the element size.
    /// </summary>
    public const int FrameLinesize = 64;
    public const int FrameWidth = 104;
    public const int FrameHeight = 108;
    public const int FrameNbSamples = 112;
    public const int FrameFormat = 116;
    public const int FramePts = 136;
    public const int FrameColorRange = 280;
    public const int FrameColorspace = 292;
    public const int FrameChannels = 388;

    // AVPacket.
    public const int PacketStreamIndex = 36;

    // Enum values.
    public const int MediaVideo = 0;
    public const int MediaAudio = 1;
    public const int PixYuv420p = 0;
    public const int PixYuv444p = 5;
    public const int SampleFltp = 8;
    public const int SampleFlt = 3;
    public const int SampleS16 = 1;
    public const int RangeFull = 2;
    public const int SpaceBt709 = 1;

    /// <summary>
    /// The hex literal exceeds int.MaxValue, so unchecked is needed to reinterpret its bits as the
    /// negative int the library returns.
    /// </summary>
    public const int ErrorEof = unchecked((int)0xDFB9B0BB);
    public const int ErrorAgain = -11;
}
