namespace PellaDex.Media.Video;

using System;
using System.Runtime.InteropServices;

// P/Invoke for the parts of libavformat, libavcodec and libavutil the movie decoder uses.
internal static partial class Ffmpeg
{
	/// <summary>
	/// The library names come from FfmpegLibraries, which also gives their load order.
	/// </summary>
	private const string Avutil = FfmpegLibraries.Avutil;
	private const string Avcodec = FfmpegLibraries.Avcodec;
	private const string Avformat = FfmpegLibraries.Avformat;

	#region libavformat functions

	/// <summary>
	/// Opens the file into a new context written through the pointer; no format or options forced.
	/// </summary>
	[LibraryImport(Avformat, StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int avformat_open_input(nint* context, string url, nint format, nint options);

	[LibraryImport(Avformat)]
	public static partial int avformat_find_stream_info(nint context, nint options);

	[LibraryImport(Avformat)]
	public static unsafe partial int av_find_best_stream(nint context, int type, int wanted,
		int related, nint* decoder, int flags);

	[LibraryImport(Avformat)]
	public static partial int av_read_frame(nint context, nint packet);

	/// <summary>
	/// The close and free functions take the pointer's address and set the pointer to null.
	/// </summary>
	[LibraryImport(Avformat)]
	public static unsafe partial void avformat_close_input(nint* context);

	#endregion

	#region libavcodec functions

	[LibraryImport(Avcodec)]
	public static partial nint avcodec_alloc_context3(nint codec);

	[LibraryImport(Avcodec)]
	public static partial int avcodec_parameters_to_context(nint context, nint parameters);

	[LibraryImport(Avcodec)]
	public static partial int avcodec_open2(nint context, nint codec, nint options);

	[LibraryImport(Avcodec)]
	public static partial int avcodec_send_packet(nint context, nint packet);

	[LibraryImport(Avcodec)]
	public static partial int avcodec_receive_frame(nint context, nint frame);

	[LibraryImport(Avcodec)]
	public static unsafe partial void avcodec_free_context(nint* context);

	[LibraryImport(Avcodec)]
	public static partial nint av_packet_alloc();

	[LibraryImport(Avcodec)]
	public static partial void av_packet_unref(nint packet);

	[LibraryImport(Avcodec)]
	public static unsafe partial void av_packet_free(nint* packet);

	#endregion

	#region libavutil functions

	[LibraryImport(Avutil)]
	public static partial nint av_frame_alloc();

	[LibraryImport(Avutil)]
	public static partial void av_frame_unref(nint frame);

	[LibraryImport(Avutil)]
	public static unsafe partial void av_frame_free(nint* frame);

	#endregion

	#region helper functions

	// The library's description of an error code, or the code itself when it has none.
	public static string ErrorText(int error)
	{
		// The description is written into a 256-byte stack buffer as a NUL-terminated string.
		unsafe
		{
			byte* buffer = stackalloc byte[256];
			// A negative result means the code has no description, so the number itself is
			// returned.
			if (av_strerror(error, buffer, 256) != 0) return error.ToString();
			return Marshal.PtrToStringUTF8((nint)buffer) ?? error.ToString();
		}
	}

	[LibraryImport(Avutil)]
	private static unsafe partial int av_strerror(int error, byte* buffer, nuint size);

	#endregion

	#region native field access

	// The parts of the native structs the decoder reads are read by byte offset.
	public static unsafe int Int32At(nint p, int offset) => *(int*)(p + offset);

	public static unsafe long Int64At(nint p, int offset) => *(long*)(p + offset);

	public static unsafe nint PointerAt(nint p, int offset) => *(nint*)(p + offset);

	#endregion
}
