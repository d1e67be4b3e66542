/*
 * Plays 48 kHz mono 16-bit PCM on the default output device by queuing it in a buffered provider,
 * which a WaveOutEvent started in the constructor drains continuously.
 */
using System;
using NAudio.Wave;

namespace HostAgent.Audio;

/// <summary>Plays decoded client audio through the host's default output device (the speakers the
/// person sits at).</summary>
public sealed class AudioPlayer : IDisposable
{
    private readonly WaveOutEvent _out;
    private readonly BufferedWaveProvider _buf;
    private bool _muted;
    /// <summary>
    /// Muting zeroes the volume and clears queued audio, so unmuting starts with fresh samples
    /// rather than stale ones, and AddSamples drops input while muted.
    /// </summary>
    public bool Muted { get => _muted; set { _muted = value; try { _out.Volume = value ? 0f : 1f; if (value) _buf.ClearBuffer(); } catch { } } }

    public AudioPlayer()
    {
        // Up to 2 s of audio can queue; once the buffer is full, new samples are dropped instead
        // of throwing.
        _buf = new BufferedWaveProvider(new WaveFormat(48000, 16, 1)) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true };
        _out = new WaveOutEvent { DesiredLatency = 120 };
        _out.Init(_buf);
        _out.Play();
    }

    public void AddSamples(short[] pcm)
    {
        if (_muted || pcm.Length == 0) return;
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        try { _buf.AddSamples(bytes, 0, bytes.Length); } catch { }
    }

    public void Dispose() { try { _out.Stop(); } catch { } try { _out.Dispose(); } catch { } }
}
