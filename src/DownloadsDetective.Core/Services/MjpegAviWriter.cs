/*
 * Writes an AVI file of Motion-JPEG video frames, optionally interleaved with 16-bit stereo PCM
 * audio, to a path in a single forward pass. The constructor writes every header with placeholder
 * counts and sizes and records where they sit, then opens the `movi` list. Each frame call appends
 * chunks and records an index entry. Dispose closes the `movi` list, writes the `idx1` index, and
 * seeks back to patch frame counts, the audio length and the RIFF size. Dispose must run, or the
 * file keeps zero counts and sizes and has no index.
 */
using System.Text;

namespace DownloadsDetective.Services;

public sealed class MjpegAviWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly BinaryWriter _writer;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly bool _audioEnabled;
    private readonly int _sampleRate;
    private readonly int _channels = 2;
    private readonly int _bitsPerSample = 16;
    /// <summary>
    /// Bytes per stereo sample frame, channels × bytes per sample: 2 × 2 = 4.
    /// </summary>
    private readonly int _blockAlign;
    /// <summary>
    /// Stereo sample frames written beside each video frame, for example 44100 / 30 = 1470.
    /// </summary>
    private readonly int _audioSamplesPerVideoFrame;
    /// <summary>
    /// Filled in write order by the chunk writers and written out as `idx1` by Dispose.
    /// </summary>
    private readonly List<IndexEntry> _index = [];
    /// <summary>
    /// Positions of placeholder fields that Dispose overwrites once totals are known.
    /// </summary>
    private readonly long _riffSizePosition;
    private readonly long _avihFramesPosition;
    private readonly long _videoStrhLengthPosition;
    /// <summary>
    /// Stays -1 without audio, so PatchInt32 skips it.
    /// </summary>
    private readonly long _audioStrhLengthPosition = -1;
    private readonly long _moviListSizePosition;
    private readonly long _moviDataStart;
    private long _audioSampleFrames;
    private int _videoFrames;
    private bool _closed;

    public MjpegAviWriter(string path, int width, int height, int fps, bool withPcmAudio = false, int sampleRate = 44_100)
    {
        _width = width;
        _height = height;
        _fps = Math.Max(1, fps);
        _audioEnabled = withPcmAudio;
        _sampleRate = sampleRate;
        _blockAlign = _channels * (_bitsPerSample / 8);
        // Each video frame must carry a whole number of audio samples; for example 44100 % 24 = 12
        // throws, while 44100 % 30 = 0 passes.
        if (_audioEnabled && _sampleRate % _fps != 0)
            throw new ArgumentException("Audio sample rate must divide evenly by the video frame rate for deterministic tutorial interleaving.", nameof(fps));
        _audioSamplesPerVideoFrame = _audioEnabled ? _sampleRate / _fps : 0;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _stream = File.Create(path);
        _writer = new BinaryWriter(_stream, Encoding.ASCII, leaveOpen: true);

        FourCC("RIFF");
        _riffSizePosition = _stream.Position;
        // RIFF size placeholder, patched in Dispose.
        _writer.Write(0);
        FourCC("AVI ");

        var hdrl = BeginList("hdrl");
        FourCC("avih");
        _writer.Write(56u);
        // Microseconds per frame; 30 fps gives 33333.
        _writer.Write(1_000_000 / _fps);
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(0x10u); // has index
        _avihFramesPosition = _stream.Position;
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(_audioEnabled ? 2u : 1u);
        _writer.Write(0u);
        _writer.Write(_width);
        _writer.Write(_height);
        for (var i = 0; i < 4; i++) _writer.Write(0u);

        var strl = BeginList("strl");
        FourCC("strh");
        _writer.Write(56u);
        FourCC("vids");
        FourCC("MJPG");
        _writer.Write(0u);
        _writer.Write((ushort)0);
        _writer.Write((ushort)0);
        _writer.Write(0u);
        // Scale 1 and rate fps make the stream's time unit one frame.
        _writer.Write(1u);
        _writer.Write(_fps);
        _writer.Write(0u);
        _videoStrhLengthPosition = _stream.Position;
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(unchecked((uint)-1));
        _writer.Write(0u);
        _writer.Write((ushort)0);
        _writer.Write((ushort)0);
        _writer.Write((ushort)_width);
        _writer.Write((ushort)_height);
        FourCC("strf");
        _writer.Write(40u);
        _writer.Write(40u);
        _writer.Write(_width);
        _writer.Write(_height);
        _writer.Write((ushort)1);
        _writer.Write((ushort)24);
        FourCC("MJPG");
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(0u);
        _writer.Write(0u);
        EndList(strl);

        if (_audioEnabled)
        {
            var strlAudio = BeginList("strl");
            FourCC("strh");
            _writer.Write(56u);
            FourCC("auds");
            _writer.Write(0u);
            _writer.Write(0u);
            _writer.Write((ushort)0);
            _writer.Write((ushort)0);
            _writer.Write(0u);
            // Scale equals the block align and rate is the byte rate, so one unit is one sample
            // frame: 176400 / 4 = 44100 per second at 44.1 kHz.
            _writer.Write(_blockAlign);
            _writer.Write(_sampleRate * _blockAlign);
            _writer.Write(0u);
            _audioStrhLengthPosition = _stream.Position;
            _writer.Write(0u);
            // Suggested buffer size is one frame's audio, 1470 × 4 = 5880 bytes.
            _writer.Write(_audioSamplesPerVideoFrame * _blockAlign);
            _writer.Write(unchecked((uint)-1));
            _writer.Write((uint)_blockAlign);
            for (var i = 0; i < 4; i++) _writer.Write((ushort)0);
            FourCC("strf");
            _writer.Write(16u);
            // Format tag 1 is uncompressed PCM.
            _writer.Write((ushort)1);
            _writer.Write((ushort)_channels);
            _writer.Write(_sampleRate);
            _writer.Write(_sampleRate * _blockAlign);
            _writer.Write((ushort)_blockAlign);
            _writer.Write((ushort)_bitsPerSample);
            EndList(strlAudio);
        }

        EndList(hdrl);
        _moviListSizePosition = BeginList("movi");
        _moviDataStart = _stream.Position;
    }

    public int AudioSamplesPerVideoFrame => _audioSamplesPerVideoFrame;

    public void AddJpegFrame(byte[] jpeg)
    {
        if (_audioEnabled)
        {
            // With audio on, a frame without sound still gets a zeroed PCM chunk, so audio and
            // video stay in step.
            AddFrame(jpeg, new short[_audioSamplesPerVideoFrame * _channels]);
            return;
        }
        WriteVideoChunk(jpeg);
    }

    public void AddFrame(byte[] jpeg, ReadOnlySpan<short> interleavedStereoPcm)
    {
        if (!_audioEnabled)
        {
            // Without audio, the PCM argument is ignored.
            WriteVideoChunk(jpeg);
            return;
        }

        var expected = _audioSamplesPerVideoFrame * _channels;
        if (interleavedStereoPcm.Length != expected)
            throw new ArgumentException($"Expected {expected:N0} PCM samples per video frame.", nameof(interleavedStereoPcm));
        WriteVideoChunk(jpeg);
        WriteAudioChunk(interleavedStereoPcm);
    }

    private void WriteVideoChunk(byte[] jpeg)
    {
        if (_closed) throw new ObjectDisposedException(nameof(MjpegAviWriter));
        var start = _stream.Position;
        FourCC("00dc");
        _writer.Write(jpeg.Length);
        _writer.Write(jpeg);
        // RIFF chunks are padded to an even length; the pad byte is not counted in the chunk size.
        if ((jpeg.Length & 1) != 0) _writer.Write((byte)0);
        // Flag 0x10 marks each JPEG frame as a keyframe.
        _index.Add(new IndexEntry("00dc", start, jpeg.Length, 0x10));
        _videoFrames++;
    }

    private void WriteAudioChunk(ReadOnlySpan<short> pcm)
    {
        var byteCount = pcm.Length * sizeof(short);
        var start = _stream.Position;
        FourCC("01wb");
        _writer.Write(byteCount);
        foreach (var sample in pcm)
            _writer.Write(sample);
        if ((byteCount & 1) != 0) _writer.Write((byte)0);
        _index.Add(new IndexEntry("01wb", start, byteCount, 0));
        // Counts sample frames, not shorts: 2940 interleaved values add 1470.
        _audioSampleFrames += pcm.Length / _channels;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_closed) return;
        _closed = true;
        try
        {
            EndList(_moviListSizePosition);

            FourCC("idx1");
            _writer.Write(_index.Count * 16);
            foreach (var entry in _index)
            {
                FourCC(entry.ChunkId);
                _writer.Write(entry.Flags);
                // Index offsets are relative to the `movi` fourcc, four bytes before the first
                // chunk.
                _writer.Write((int)(entry.Offset - (_moviDataStart - 4)));
                _writer.Write(entry.Size);
            }

            var fileEnd = _stream.Position;
            PatchInt32(_avihFramesPosition, _videoFrames);
            PatchInt32(_videoStrhLengthPosition, _videoFrames);
            if (_audioEnabled)
                PatchInt32(_audioStrhLengthPosition, checked((int)_audioSampleFrames));
            // The RIFF size excludes the `RIFF` tag and the size field itself; the checked cast
            // throws if the file passes 2 GB.
            PatchInt32(_riffSizePosition, checked((int)(fileEnd - 8)));
            _stream.Position = fileEnd;
            _writer.Flush();
        }
        finally
        {
            // Disposing the writer flushes it, and the stream is disposed after, even if patching
            // failed.
            using (_stream) _writer.Dispose();
        }
    }

    private long BeginList(string type)
    {
        FourCC("LIST");
        var size = _stream.Position;
        _writer.Write(0);
        FourCC(type);
        return size;
    }

    private void EndList(long sizePosition)
    {
        var end = _stream.Position;
        var start = sizePosition + 4;
        // The list size counts from the list type fourcc through the last byte written, excluding
        // any pad.
        PatchInt32(sizePosition, checked((int)(end - start)));
        _stream.Position = end;
        if ((end - start & 1) != 0) _writer.Write((byte)0);
    }

    private void PatchInt32(long position, int value)
    {
        // A negative position means the field was never written.
        if (position < 0) return;
        var current = _stream.Position;
        _stream.Position = position;
        _writer.Write(value);
        _stream.Position = current;
    }

    private void FourCC(string value)
    {
        if (value.Length != 4) throw new ArgumentException("FourCC must be exactly four characters.", nameof(value));
        _writer.Write(Encoding.ASCII.GetBytes(value));
    }

    private sealed record IndexEntry(string ChunkId, long Offset, int Size, int Flags);
}
