/*
 * Records H.264 video and optional AAC audio into an MP4 file using Media Foundation. Start
 * creates the encoders, opens the output file, builds the MP4 sink from the encoders' output
 * types, and starts a presentation clock. Each WriteVideo or WriteAudio call feeds one sample to
 * its encoder and immediately passes any finished output to the matching stream sink. FinalizeFile
 * drains both encoders, marks the end of each stream and writes the MP4 index. Dispose finalizes
 * the file if that has not happened yet, then releases every COM object and calls MFShutdown to
 * balance the MFStartup in Start.
 */
using System.IO;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace NorlaTo.Native;

/// <summary>
/// Muxes H.264 video and optional AAC audio into an MP4 by driving synchronous
/// encoder MFTs and the Media Foundation MPEG-4 media sink directly.
/// </summary>
internal sealed class MfDirectMux : IDisposable
{
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _videoBitrate;
    private readonly bool _audioEnabled;
    private readonly D3D11Helper.Bundle _d3d;

    private IMFByteStream? _byteStream;
    private IMFMediaSink? _sink;
    private IMFFinalizableMediaSink? _finalizable;
    private IMFStreamSink? _videoStreamSink;
    private IMFStreamSink? _audioStreamSink;
    private IMFTransform? _videoEncoder;
    private IMFTransform? _audioEncoder;
    private IMFPresentationClock? _clock;
    private IMFPresentationTimeSource? _timeSource;
    private long _videoEncoderInputSize;
    private long _audioEncoderInputSize;
    /// <summary>
    /// Per-frame duration stamped on every video sample; set once in the constructor.
    /// </summary>
    private long _frameDuration100ns;
    private bool _mfStarted;
    private bool _clockStarted;
    /// <summary>
    /// _started is set only at the end of Start, and _finalized at the beginning of FinalizeFile;
    /// together they decide whether the write methods run.
    /// </summary>
    private bool _started;
    private bool _finalized;
    private bool _disposed;

    public MfDirectMux(
        D3D11Helper.Bundle d3d,
        int width,
        int height,
        int fps,
        bool audioEnabled)
    {
        _d3d = d3d;
        _width = width;
        _height = height;
        // A frame rate of zero or less falls back to 30 fps, so the frame-duration division below
        // never divides by zero.
        _fps = fps <= 0 ? 30 : fps;
        _audioEnabled = audioEnabled;

        // ~8 Mbps at 1920x1080, scaled by pixel count so small region crops don't
        // waste bits. Clamped to a sane range.
        long pixels = (long)width * height;
        long reference = 1920L * 1080L;
        // For example, 1280x720 is 921,600 pixels and gives 8,000,000 * 921,600 / 2,073,600 =
        // 3,555,555 bps. 640x480 works out to about 1.18 Mbps and is raised to 2,000,000.
        // 3840x2160 works out to 32 Mbps and is capped at 20,000,000.
        _videoBitrate = (int)Math.Max(2_000_000L, Math.Min(20_000_000L, 8_000_000L * pixels / reference));

        // In 100-nanosecond units, 30 fps gives 10,000,000 / 30 = 333,333, with the remainder
        // dropped by integer division.
        _frameDuration100ns = 10_000_000L / _fps;
    }

    public void Start(string outputPath)
    {
        // A second call on a started muxer does nothing and keeps the file that is already open.
        if (_started)
        {
            return;
        }

        Log($"Start: {_width}x{_height} @ {_fps}fps, bitrate={_videoBitrate}, audio={_audioEnabled}, path={outputPath}");

        // _mfStarted records this call so that Dispose calls MFShutdown only when MFStartup
        // actually ran, including when Start throws partway through.
        MediaFactory.MFStartup(false);
        _mfStarted = true;

        // ── Create encoder MFTs (synchronous, non-async) and negotiate types ──
        IMFMediaType? videoEncoderOutputType;
        // The encoders are created before the sink because MFCreateMPEG4MediaSink needs their
        // settled output types to describe the MP4 tracks.
        _videoEncoder = CreateVideoEncoder(out videoEncoderOutputType);

        IMFMediaType? audioEncoderOutputType = null;
        if (_audioEnabled)
        {
            _audioEncoder = CreateAudioEncoder(out audioEncoderOutputType);
        }

        // ── Create file byte stream + mux sink ──
        try
        {
            // The file is created below with FailIfExist, so any existing file must go first. If
            // the delete fails, that failure is swallowed and MFCreateFile throws instead.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
        }
        catch
        {
        }

        _byteStream = MediaFactory.MFCreateFile(FileAccessMode.ReadWrite, FileOpenMode.FailIfExist, FileFlags.None, outputPath);

        // Passing a null audio type builds a sink with a video stream only. That matches the
        // audio-disabled case, where no audio stream sink is fetched.
        Result sinkResult = MediaFactory.MFCreateMPEG4MediaSink(
            _byteStream,
            videoEncoderOutputType!,
            audioEncoderOutputType,
            out _sink);
        sinkResult.CheckError();

        if (_sink == null)
        {
            throw new InvalidOperationException("MFCreateMPEG4MediaSink returned null.");
        }

        // The sink has already consumed these types, so this wrapper's references to them can be
        // released now.
        videoEncoderOutputType!.Dispose();
        audioEncoderOutputType?.Dispose();

        // Stream index 0 is the video stream; when an audio type was given, the
        // audio stream is at index 1.
        _videoStreamSink = _sink.GetStreamSinkByIndex(0);
        if (_audioEnabled)
        {
            _audioStreamSink = _sink.GetStreamSinkByIndex(1);
        }

        // The finalizable interface is what FinalizeFile uses to write the index when the file is
        // closed.
        _finalizable = _sink.QueryInterface<IMFFinalizableMediaSink>();

        // ── Presentation clock so sample timestamps drive playback ──
        _clock = MediaFactory.MFCreatePresentationClock();
        _timeSource = MediaFactory.MFCreateSystemTimeSource();
        _clock.TimeSource = _timeSource;
        _sink.PresentationClock = _clock;
        // Starting the clock at zero matches the sample timestamps, which callers give relative to
        // the start of the recording.
        _clock.Start(0);
        _clockStarted = true;

        // ── Notify encoder streams the pipeline is streaming ──
        _videoEncoder.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        _videoEncoder.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
        if (_audioEncoder != null)
        {
            _audioEncoder.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            _audioEncoder.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
        }

        // ── Cache encoder input buffer sizes ──
        var videoInputInfo = _videoEncoder.GetInputStreamInfo(0);
        _videoEncoderInputSize = videoInputInfo.Size;

        if (_audioEncoder != null)
        {
            var audioInputInfo = _audioEncoder.GetInputStreamInfo(0);
            _audioEncoderInputSize = audioInputInfo.Size;
        }

        // This flag is set last. If any earlier step throws, the write methods stay inert, and
        // Dispose skips finalization but still releases whatever was created.
        _started = true;
    }

    /// <summary>
    /// Returns the activated H.264 encoder with its output and input types set. It also hands back
    /// the encoder's current output type, which the caller must dispose after building the sink.
    /// </summary>
    private IMFTransform CreateVideoEncoder(out IMFMediaType outputCurrentType)
    {
        var category = TransformCategoryGuids.VideoEncoder;
        var outputInfo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264,
        };

        // Synchronous, locally registered H.264 encoder MFT, sorted by merit.
        var encoder = ActivateFirstMFT(category, outputInfo, EnumFlag.Syncmft | EnumFlag.Localmft | EnumFlag.Sortandfilter)
                      ?? throw new InvalidOperationException("No synchronous H.264 encoder MFT is registered on this system.");

        // Set the H.264 output media type first, then the matching NV12 input.
        var outputCandidate = NegotiateH264OutputType(encoder);
        try
        {
            encoder.SetOutputType(0, outputCandidate, 0);
        }
        finally
        {
            outputCandidate.Dispose();
        }

        // NV12 input: width/height as passed to the constructor, interlace mode progressive.
        var inputType = MediaFactory.MFCreateMediaType();
        try
        {
            inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // PackSizeU puts the first value in the upper 32 bits, so 1920x1080 becomes (1920 <<
            // 32) | 1080. The frame rate is packed the same way as the ratio fps/1.
            inputType.Set(MediaTypeAttributeKeys.FrameSize, PackSizeU(_width, _height));
            inputType.Set(MediaTypeAttributeKeys.FrameRate, PackSizeU(_fps, 1));
            inputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackSizeU(1, 1));
            encoder.SetInputType(0, inputType, 0);
        }
        finally
        {
            inputType.Dispose();
        }

        // The current output type is read back after the input is set, so the sink receives the
        // type exactly as the encoder settled it, not the candidate.
        outputCurrentType = encoder.GetOutputCurrentType(0)!;
        return encoder;
    }

    /// <summary>
    /// Only builds the candidate type; the encoder is not queried here. The caller owns the
    /// returned type and disposes it after SetOutputType.
    /// </summary>
    private IMFMediaType NegotiateH264OutputType(IMFTransform encoder)
    {
        // Candidate H.264 output type covering picture dimensions, frame rate and bitrate.
        var candidate = MediaFactory.MFCreateMediaType();
        candidate.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        candidate.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        candidate.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_videoBitrate);
        candidate.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        candidate.Set(MediaTypeAttributeKeys.FrameSize, PackSizeU(_width, _height));
        candidate.Set(MediaTypeAttributeKeys.FrameRate, PackSizeU(_fps, 1));
        candidate.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackSizeU(1, 1));
        return candidate;
    }

    /// <summary>
    /// Unlike the video path, this sets the PCM input type before the AAC output type. It returns
    /// the encoder's current output type, and the caller must dispose that type.
    /// </summary>
    private IMFTransform CreateAudioEncoder(out IMFMediaType audioOutputCurrentType)
    {
        var category = TransformCategoryGuids.AudioEncoder;
        var outputInfo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Audio,
            GuidSubtype = AudioFormatGuids.Aac,
        };

        var encoder = ActivateFirstMFT(category, outputInfo, EnumFlag.Syncmft | EnumFlag.Localmft | EnumFlag.Sortandfilter)
                      ?? throw new InvalidOperationException("No synchronous AAC encoder MFT is registered on this system.");

        var inputCandidate = MediaFactory.MFCreateMediaType();
        try
        {
            inputCandidate.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            inputCandidate.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            inputCandidate.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            inputCandidate.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48_000u);
            inputCandidate.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            // Two channels at 16 bits make 4 bytes per frame, and 4 bytes at 48,000 frames per
            // second gives the 192,000 average bytes per second below.
            inputCandidate.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
            inputCandidate.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 192_000u);
            encoder.SetInputType(0, inputCandidate, 0);
        }
        finally
        {
            inputCandidate.Dispose();
        }

        var outputCandidate = MediaFactory.MFCreateMediaType();
        try
        {
            outputCandidate.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            outputCandidate.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            outputCandidate.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            outputCandidate.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48_000u);
            outputCandidate.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            // 16,000 bytes per second is an AAC bitrate of 128 kbps.
            outputCandidate.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 16_000u);
            outputCandidate.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 1u);
            outputCandidate.Set(MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29u);

            encoder.SetOutputType(0, outputCandidate, 0);
        }
        finally
        {
            outputCandidate.Dispose();
        }

        // As with video, the type the encoder actually holds is returned for the sink, rather than
        // the candidate.
        audioOutputCurrentType = encoder.GetOutputCurrentType(0)!;
        return encoder;
    }

    /// <summary>
    /// MFTEnumEx returns a CoTaskMem array of IMFActivate pointers, ordered by merit because of
    /// Sortandfilter. Only the first entry is activated. It returns null when nothing matches, and
    /// each caller turns that into an exception.
    /// </summary>
    private static IMFTransform? ActivateFirstMFT(Guid category, RegisterTypeInfo outputInfo, EnumFlag flags)
    {
        IntPtr activatesPtr = IntPtr.Zero;
        uint count = 0;

        try
        {
            MediaFactory.MFTEnumEx(category, (uint)flags, null, outputInfo, out activatesPtr, out count);

            if (count == 0 || activatesPtr == IntPtr.Zero)
            {
                return null;
            }

            // The first pointer sits at offset 0 of the array.
            IntPtr firstActivatePtr = Marshal.ReadIntPtr(activatesPtr, 0);
            if (firstActivatePtr == IntPtr.Zero)
            {
                return null;
            }

            var activate = new IMFActivate(firstActivatePtr);
            try
            {
                return activate.ActivateObject<IMFTransform>();
            }
            finally
            {
                // Release every activate returned by MFTEnumEx.
                for (uint i = 0; i < count; i++)
                {
                    // Entry i sits at byte offset i * pointer size. On a 64-bit process, the third
                    // entry is at offset 16.
                    IntPtr activatePtr = Marshal.ReadIntPtr(activatesPtr, (int)(i * (uint)IntPtr.Size));
                    if (activatePtr != IntPtr.Zero)
                    {
                        Marshal.Release(activatePtr);
                    }
                }
            }
        }
        finally
        {
            if (activatesPtr != IntPtr.Zero)
            {
                // The outer finally frees the array itself, even if activation throws, after the
                // inner finally has released the entries.
                Marshal.FreeCoTaskMem(activatesPtr);
            }
        }
    }

    // ── Video sample writing ──

    public void WriteVideo(ID3D11Texture2D nv12Frame, long timestamp100ns)
    {
        // Calls before Start or after FinalizeFile are silently ignored, so frames that arrive
        // late during shutdown cannot reach a finalized sink.
        if (!_started || _videoEncoder == null || _videoStreamSink == null || _finalized)
        {
            return;
        }

        // Wraps subresource 0 of the GPU texture in a Media Foundation buffer, so the frame is
        // handed to the encoder without a CPU copy. The texture is expected to be NV12 at the size
        // given to the constructor.
        var videoBuffer = MediaFactory.MFCreateDXGISurfaceBuffer(
            typeof(ID3D11Texture2D).GUID,
            nv12Frame,
            0,
            false);

        try
        {
            // NV12 frame: full-size luma plane plus half-size interleaved chroma.
            long frameContentSize = (long)_width * _height * 3 / 2;
            // At 1920x1080 this is 2,073,600 * 3 / 2 = 3,110,400 bytes. The buffer's length is set
            // to this frame size.
            videoBuffer.CurrentLength = (int)frameContentSize;

            var sample = MediaFactory.MFCreateSample();
            try
            {
                sample.AddBuffer(videoBuffer);
                sample.SampleTime = timestamp100ns;
                sample.SampleDuration = _frameDuration100ns;

                // Only this wrapper's references are disposed afterwards. The sample is then
                // drained right away, so each input is followed by forwarding any output the
                // encoder has ready.
                _videoEncoder.ProcessInput(0, sample, 0);
            }
            finally
            {
                sample.Dispose();
            }
        }
        finally
        {
            videoBuffer.Dispose();
        }

        DrainEncoder(_videoEncoder, _videoStreamSink, isVideo: true);
    }

    public void WriteAudio(byte[] pcm, long timestamp100ns, long duration100ns)
    {
        // An empty PCM array is skipped, as are calls made while audio is disabled or the muxer is
        // not running.
        if (!_started || !_audioEnabled || _audioEncoder == null || _audioStreamSink == null || _finalized || pcm.Length == 0)
        {
            return;
        }

        var audioBuffer = MediaFactory.MFCreateMemoryBuffer(pcm.Length);
        try
        {
            byte[] sourceBuffer = pcm;

            audioBuffer.Lock(out nint bufferPtr, out _, out _);
            try
            {
                // The bytes are copied exactly as given. They are expected in the 16-bit, 48 kHz
                // stereo layout that was set as the encoder input type.
                Marshal.Copy(sourceBuffer, 0, bufferPtr, sourceBuffer.Length);
            }
            finally
            {
                audioBuffer.Unlock();
            }

            audioBuffer.CurrentLength = sourceBuffer.Length;

            var sample = MediaFactory.MFCreateSample();
            try
            {
                sample.AddBuffer(audioBuffer);
                sample.SampleTime = timestamp100ns;
                sample.SampleDuration = duration100ns;

                _audioEncoder.ProcessInput(0, sample, 0);
            }
            finally
            {
                sample.Dispose();
            }
        }
        finally
        {
            audioBuffer.Dispose();
        }

        DrainEncoder(_audioEncoder, _audioStreamSink, isVideo: false);
    }

    /// <summary>
    /// Loops on ProcessOutput until the encoder reports that it needs more input, and sends every
    /// produced sample to the stream sink. FinalizeFile also uses this after CommandDrain to flush
    /// the remaining output. Any other failure throws, with the stream named in the message.
    /// </summary>
    private void DrainEncoder(IMFTransform encoder, IMFStreamSink streamSink, bool isVideo)
    {
        var outputInfo = encoder.GetOutputStreamInfo(0);
        // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
        bool providesSamples = (outputInfo.Flags & 0x300) != 0;

        while (true)
        {
            // A fresh single-entry output array on every pass, so no sample reference from the
            // previous pass remains in it.
            var outputBuffers = new OutputDataBuffer[1];
            outputBuffers[0].StreamID = 0;

            IMFSample? ownedSample = null;

            if (!providesSamples)
            {
                // When the encoder does not allocate its own samples, the caller must supply a
                // buffer of at least the reported size. Media Foundation takes the alignment minus
                // one, so a 16-byte alignment is passed as 15, and a Size of 0 still yields a
                // 1-byte buffer.
                IMFMediaBuffer buf = MediaFactory.MFCreateAlignedMemoryBuffer(
                    Math.Max(1, outputInfo.Size),
                    outputInfo.Alignment > 0 ? outputInfo.Alignment - 1 : 0);
                var outSample = MediaFactory.MFCreateSample();
                outSample.AddBuffer(buf);
                buf.Dispose();

                outputBuffers[0].Sample = outSample;
                ownedSample = outSample;
            }

            // The status is returned rather than thrown, so the need-more-input code can end the
            // loop normally.
            Result hr = encoder.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffers[0], out _);

            if (hr.Code == unchecked((int)0xC00D6D72)) // MF_E_TRANSFORM_NEED_MORE_INPUT
            {
                if (ownedSample != null)
                {
                    ownedSample.Dispose();
                }

                break;
            }

            if (hr.Failure)
            {
                ownedSample?.Dispose();
                throw new InvalidOperationException($"{(isVideo ? "Video" : "Audio")} encoder ProcessOutput failed: 0x{hr.Code:X8}");
            }

            var returned = outputBuffers[0].Sample;
            if (returned is not null)
            {
                try
                {
                    streamSink.ProcessSample(returned);
                }
                finally
                {
                    // Samples the encoder allocated are released here after the sink has taken
                    // them. A caller-allocated sample is released once, through ownedSample below.
                    if (providesSamples)
                    {
                        returned.Dispose();
                    }
                }
            }

            if (ownedSample != null && !providesSamples)
            {
                ownedSample.Dispose();
            }
        }
    }

    // ── Finalization ──

    public void FinalizeFile()
    {
        // Runs at most once and only after a successful Start.
        if (_finalized || !_started)
        {
            return;
        }

        // Setting this first makes WriteVideo and WriteAudio return at once while finalization is
        // in progress.
        _finalized = true;

        // 1) Tell both encoders no more input is coming, then drain any remaining output.
        try
        {
            // Each stage has its own try block, so a failed video drain still lets audio drain and
            // the file be finalized.
            if (_videoEncoder != null)
            {
                _videoEncoder.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
                _videoEncoder.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
                if (_videoStreamSink != null)
                {
                    DrainEncoder(_videoEncoder, _videoStreamSink, isVideo: true);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("MfDirectMux video drain failed: " + ex.Message);
        }

        try
        {
            if (_audioEncoder != null)
            {
                _audioEncoder.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
                _audioEncoder.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
                if (_audioStreamSink != null)
                {
                    DrainEncoder(_audioEncoder, _audioStreamSink, isVideo: false);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("MfDirectMux audio drain failed: " + ex.Message);
        }

        // 2) End each stream, then finalize the sink to write the MP4 index (moov).
        //    PlaceMarker(EndOfSegment) tells each Stream Sink the last queued sample is
        //    the last one so Finalize() can close out the stream cleanly.
        try
        {
            _videoStreamSink?.PlaceMarker(StreamsinkMarkerType.EndOfSegment, default, default);
        }
        catch { }

        try
        {
            _audioStreamSink?.PlaceMarker(StreamsinkMarkerType.EndOfSegment, default, default);
        }
        catch { }

        try
        {
            if (_finalizable != null)
            {
                using var waiter = new FinalizeWaiter();
                // BeginFinalize completes asynchronously. The waiter's Invoke signals the event
                // and stores the result that EndFinalize requires.
                _finalizable.BeginFinalize(waiter, null);

                // Wait at most 30s for finalization so the app doesn't hang.
                if (!waiter.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("MfDirectMux finalize timed out after 30s.");
                }
                else if (waiter.AsyncResult != null)
                {
                    // EndFinalize runs only if the callback fired within the timeout. After a
                    // timeout, the code moves straight on to stopping the clock and shutting down
                    // the sink.
                    _finalizable.EndFinalize(waiter.AsyncResult);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("MfDirectMux finalize failed: " + ex.Message);
        }

        // 3) Stop the clock and shut down the sink.
        try
        {
            // The clock is stopped only if Start reached the point of starting it.
            if (_clock != null && _clockStarted)
            {
                _clock.Stop();
            }
        }
        catch { }

        // Shutdown comes after finalization, because the sink is no longer usable once it is shut
        // down.
        try { _sink?.Shutdown(); } catch { }
    }

    public void Dispose()
    {
        // Dispose is idempotent. The flag is set before any work, so a reentrant call cannot
        // repeat the shutdown.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Disposing a started muxer still produces a finalized file if FinalizeFile was not called
        // first.
        if (_started && !_finalized)
        {
            FinalizeFile();
        }

        // Each release is guarded separately, so one failing wrapper does not leak the rest. The
        // fields are then nulled so no released wrapper can be used again.
        try { _finalizable?.Dispose(); } catch { }
        try { _videoStreamSink?.Dispose(); } catch { }
        try { _audioStreamSink?.Dispose(); } catch { }
        try { _sink?.Dispose(); } catch { }
        try { _videoEncoder?.Dispose(); } catch { }
        try { _audioEncoder?.Dispose(); } catch { }
        try { _clock?.Dispose(); } catch { }
        try { _timeSource?.Dispose(); } catch { }
        try { _byteStream?.Dispose(); } catch { }

        _finalizable = null;
        _videoStreamSink = null;
        _audioStreamSink = null;
        _sink = null;
        _videoEncoder = null;
        _audioEncoder = null;
        _clock = null;
        _timeSource = null;
        _byteStream = null;

        // MFShutdown runs last, after every Media Foundation object held here has been released.
        if (_mfStarted)
        {
            try { MediaFactory.MFShutdown(); } catch { }
            _mfStarted = false;
        }
    }

    private static long PackSize(int high, int low) => ((long)((uint)high) << 32) | (uint)low;

    /// <summary>
    /// Packs two 32-bit values into one 64-bit attribute, with the first value in the upper half.
    /// Negative inputs are reinterpreted as unsigned before shifting.
    /// </summary>
    private static ulong PackSizeU(int high, int low) => ((ulong)((uint)high) << 32) | (uint)low;

    /// <summary>
    /// Appends a timestamped line to a log file in a folder under the user's Videos directory,
    /// creating the folder if needed. Any I/O failure is swallowed so that logging can never stop a
    /// recording.
    /// </summary>
    private static void Log(string line)
    {
        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "PrintScreen.ly");
            Directory.CreateDirectory(root);
            string errorLog = Path.Combine(root, "recording-errors.log");
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            File.AppendAllText(errorLog, $"[{stamp}] mux {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    // Single-shot async-callback waiter used around sink finalization. Wraps IMFAsyncCallback
    // in a ManualResetEventSlim so FinalizeFile can block on completion with a timeout.
    private sealed class FinalizeWaiter : CallbackBase, IMFAsyncCallback
    {
        private readonly ManualResetEventSlim _done = new();
        public IMFAsyncResult? AsyncResult { get; private set; }

        /// <summary>
        /// Returning NotImplemented lets Media Foundation use its default work queue and callback
        /// flags.
        /// </summary>
        public Result GetParameters(out AsyncCallbackFlags pdwFlags, out int pdwQueue)
        {
            pdwFlags = AsyncCallbackFlags.None;
            pdwQueue = 0;
            return Result.NotImplemented;
        }

        /// <summary>
        /// Called once when finalization completes, possibly on a Media Foundation worker thread.
        /// The result is stored before the event is set, so the waiting thread sees it once WaitOne
        /// returns true.
        /// </summary>
        public Result Invoke(IMFAsyncResult pAsyncResult)
        {
            AsyncResult = pAsyncResult;
            _done.Set();
            return Result.Ok;
        }

        /// <summary>
        /// Returns false on timeout. In that case AsyncResult stays null.
        /// </summary>
        public bool WaitOne(TimeSpan timeout) => _done.Wait(timeout);

        protected override void DisposeCore(bool disposing)
        {
            if (disposing)
            {
                _done.Dispose();
            }
            base.DisposeCore(disposing);
        }
    }
}
