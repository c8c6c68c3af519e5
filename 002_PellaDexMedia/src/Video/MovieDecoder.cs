/*
 * Wraps FFmpeg's demuxer and decoders behind a pull interface. The constructor opens the file,
 * picks the best video stream (required) and audio stream (optional), opens a codec context for
 * each, and allocates one packet and one frame that are reused for every read. Next reads packets,
 * routes each to its stream's decoder through Drain, and queues every frame that comes back as a
 * VideoFrame or AudioChunk, so one packet may yield zero or several results. At end of file both
 * decoders are flushed once, and when that queue empties Next returns null. Native structs are
 * read by byte offsets from FfmpegAbi, and Dispose frees every native handle.
 */
namespace PellaDex.Media.Video;

using System;
using System.Collections.Generic;
using System.IO;
using static PellaDex.Media.Video.Ffmpeg;

// Decodes a movie into video frames and audio chunks, in the order the codecs produce them.
public sealed unsafe class MovieDecoder : IDisposable
{
	/// <summary>
	/// Native handles owned by this decoder; _audio stays 0 when there is no audio stream, and
	/// Drain, Next and Dispose test for that.
	/// </summary>
	private nint _format;
	private nint _video;
	private nint _audio;
	private nint _packet;
	private nint _frame;

	/// <summary>
	/// Stream indices and time bases in seconds per pts tick; an _audioStream of -1 can never equal
	/// a packet's non-negative stream index, so no packet is routed to a missing audio decoder.
	/// </summary>
	private readonly int _videoStream;
	private readonly int _audioStream = -1;
	private readonly double _videoTimeBase;
	private readonly double _audioTimeBase;

	// Frames that came out of the codecs but have not been asked for yet.
	private readonly Queue<object> _ready = new();
	/// <summary>
	/// Set after the end-of-file flush; from then on Next only empties _ready and then returns
	/// null.
	/// </summary>
	private bool _flushed;

	public MovieDecoder(string path)
	{
		nint context = 0;
		// The open call writes the new context through the pointer, so a local is passed and
		// copied into the field afterwards.
		Check(avformat_open_input(&context, path, 0, 0));
		_format = context;
		Check(avformat_find_stream_info(_format, 0));

		(_videoStream, _video, _videoTimeBase) = OpenStream(FfmpegAbi.MediaVideo, required: true);     // video
		(_audioStream, _audio, _audioTimeBase) = OpenStream(FfmpegAbi.MediaAudio, required: false);    // audio

		// AVCodecParameters: width and height.
		nint parameters = Parameters(_videoStream);
		Width = Int32At(parameters, FfmpegAbi.ParWidth);
		Height = Int32At(parameters, FfmpegAbi.ParHeight);

		_packet = av_packet_alloc();
		_frame = av_frame_alloc();
	}

	public int Width { get; }

	public int Height { get; }

	public bool HasAudio => _audioStream >= 0;

	// The next decoded frame - video or audio - or null once the movie ends.
	public object? Next()
	{
		while (_ready.Count == 0)
		{
			if (_flushed) return null;

			int reading = av_read_frame(_format, _packet);
			if (reading == FfmpegAbi.ErrorEof)                 // AVERROR_EOF
			{
				// A null packet puts each decoder into draining mode, so frames it still holds
				// come out before the stream ends.
				Drain(_video, video: true, packet: 0);
				if (_audio != 0) Drain(_audio, video: false, packet: 0);
				_flushed = true;
			}
			else
			{
				Check(reading);
				// Packets from other streams are dropped, but every packet is unreferenced so its
				// buffer is released before the next read into it.
				int stream = Int32At(_packet, FfmpegAbi.PacketStreamIndex);
				if (stream == _videoStream) Drain(_video, video: true, packet: _packet);
				else if (stream == _audioStream) Drain(_audio, video: false, packet: _packet);
				av_packet_unref(_packet);
			}
		}

		return _ready.Dequeue();
	}

	public void Dispose()
	{
		// Each free call takes the address of a local copy; the fields are zeroed together
		// afterwards.
		nint frame = _frame; av_frame_free(&frame);
		nint packet = _packet; av_packet_free(&packet);
		nint video = _video; avcodec_free_context(&video);
		nint audio = _audio; if (audio != 0) avcodec_free_context(&audio);
		nint format = _format; avformat_close_input(&format);
		_frame = _packet = _video = _audio = _format = 0;
	}

	private (int, nint, double) OpenStream(int type, bool required)
	{
		nint decoder = 0;
		int index = av_find_best_stream(_format, type, -1, -1, &decoder, 0);
		if (index < 0)
		{
			// A missing optional stream gives index -1 and a zero context, which HasAudio and Next
			// depend on.
			if (!required) return (-1, 0, 0);
			throw new InvalidDataException(Ffmpeg.ErrorText(index));
		}

		nint context = avcodec_alloc_context3(decoder);
		Check(avcodec_parameters_to_context(context, Parameters(index)));
		Check(avcodec_open2(context, decoder, 0));

		nint stream = Stream(index);
		int timeBaseNumerator = Int32At(stream, FfmpegAbi.StreamTimeBase);
		int timeBaseDenominator = Int32At(stream, 36);
		// Seconds per tick, e.g. numerator 1 over denominator 90000 gives about 0.0000111; a zero
		// denominator yields 0 instead of dividing by zero.
		double timeBase = timeBaseDenominator != 0
			? (double)timeBaseNumerator / timeBaseDenominator : 0;
		return (index, context, timeBase);
	}

	private nint Stream(int index)
	{
		nint array = PointerAt(_format, FfmpegAbi.FormatStreams);
		// The streams field points to an array of stream pointers, so index 2 in a 64-bit process
		// is read at byte 16.
		return PointerAt(array, index * sizeof(nint));
	}

	private nint Parameters(int index) => PointerAt(Stream(index), FfmpegAbi.StreamCodecpar);

	private void Drain(nint context, bool video, nint packet)
	{
		Check(avcodec_send_packet(context, packet));
		while (true)
		{
			int received = avcodec_receive_frame(context, _frame);
			// EAGAIN means the decoder wants another packet and EOF follows a flush; neither is an
			// error, so the loop ends and Next reads on.
			if (received == FfmpegErrors.Again || received == FfmpegAbi.ErrorEof) return;   // AVERROR_EOF
			Check(received);
			_ready.Enqueue(video ? ToVideo() : ToAudio());
			// Unreferencing releases the frame's buffers so the same frame can receive the next
			// output.
			av_frame_unref(_frame);
		}
	}

	private VideoFrame ToVideo()
	{
		int width = Int32At(_frame, FfmpegAbi.FrameWidth);
		int height = Int32At(_frame, FfmpegAbi.FrameHeight);
		int format = Int32At(_frame, FfmpegAbi.FrameFormat);
		// Planar YUV 4:2:0 (0) or 4:4:4 (5).
		if (format is not FfmpegAbi.PixYuv420p and not FfmpegAbi.PixYuv444p)
			throw new InvalidDataException($"Movie uses an unsupported pixel format ({format})");

		byte[] rgba = new byte[width * height * 4];
		YuvConverter.ToRgba(_frame, width, height, fullChroma: format == FfmpegAbi.PixYuv444p, rgba);

		// Pts times the time base, e.g. pts 3003 with a base of 1/30000 gives 0.1001 seconds.
		double time = Int64At(_frame, FfmpegAbi.FramePts) * _videoTimeBase;
		return new VideoFrame(time, width, height, rgba);
	}

	// Float samples, planar (8) or interleaved (3), into interleaved PCM.
	private AudioChunk ToAudio()
	{
		int samples = Int32At(_frame, FfmpegAbi.FrameNbSamples);
		int channels = Int32At(_frame, FfmpegAbi.FrameChannels);
		int format = Int32At(_frame, FfmpegAbi.FrameFormat);
		var pcm = new float[samples * channels];

		if (format == FfmpegAbi.SampleFltp)
		{
			for (int channel = 0; channel < channels; channel++)
			{
				// Planar audio has one plane per channel in data[channel]; sample i of channel c
				// goes to i * channels + c, so stereo sample 3 of channel 1 lands at index 7.
				float* plane = (float*)PointerAt(_frame, channel * sizeof(nint));
				for (int i = 0; i < samples; i++) pcm[i * channels + channel] = plane[i];
			}
		}
		else if (format == FfmpegAbi.SampleFlt)
		{
			new ReadOnlySpan<float>((void*)PointerAt(_frame, FfmpegAbi.FrameData), pcm.Length).CopyTo(pcm);
		}
		else throw new InvalidDataException($"Movie uses an unsupported sample format ({format})");

		// The sample rate comes from the stream's codec parameters, not from the frame.
		int rate = Int32At(Parameters(_audioStream), FfmpegAbi.ParSampleRate);
		double time = Int64At(_frame, FfmpegAbi.FramePts) * _audioTimeBase;
		return new AudioChunk(time, rate, channels, pcm);
	}

	private static void Check(int result)
	{
		// FFmpeg reports errors as negative results; zero and positive values pass.
		if (result < 0) throw new InvalidDataException(Ffmpeg.ErrorText(result));
	}
}
