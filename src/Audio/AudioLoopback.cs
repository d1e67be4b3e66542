/*
 * Captures whatever the host's default output device is playing through WASAPI loopback, downmixes
 * each source frame to mono, resamples to 48 kHz by repeating or skipping samples, and delivers
 * 960-sample 16-bit chunks through FrameReady. Start reads the capture format once into fields
 * that OnData relies on, so OnData only works after Start succeeds. The fill position and resample
 * accumulator persist across DataAvailable callbacks, so one chunk can span several callbacks.
 * Dispose stops and releases the capture.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace HostAgent.Audio;

public sealed class AudioLoopback : IDisposable
{
    // Capture the default render endpoint (loopback) at WASAPI mix format,
    // convert to mono 48 kHz 16-bit, deliver 20 ms frames.
    private const int TargetRate = 48000;
    private const int FrameSamples = 960; // 20 ms @ 48k

    private WasapiLoopbackCapture? _cap;
    private readonly short[] _frame = new short[FrameSamples];
    private int _fill;
    private double _accum;          // fractional resample accumulator
    private int _srcRate;
    private int _srcCh;
    private bool _isFloat;

    public event Action<short[]>? FrameReady;

    private static void Log(string m)
    {
        // Logging failures are swallowed so that writing the log can never stop capture.
        try { System.IO.Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO"); System.IO.File.AppendAllText(@"C:\ProgramData\DALRIVIO\host.log", $"{DateTime.Now:HH:mm:ss.fff} [audio] {m}{Environment.NewLine}"); } catch { }
    }

    public bool Start()
    {
        try
        {
            _cap = new WasapiLoopbackCapture();
            var wf = _cap.WaveFormat;
            _srcRate = wf.SampleRate;
            _srcCh = wf.Channels;
            _isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat;
            _cap.DataAvailable += OnData;
            _cap.RecordingStopped += (_, e) => { if (e.Exception != null) Log("recording stopped: " + e.Exception.Message); };
            _cap.StartRecording();
            Log($"loopback started {_srcRate}Hz {_srcCh}ch {(_isFloat ? "float" : "pcm" + wf.BitsPerSample)}");
            return true;
        }
        catch (Exception ex) { Log("start failed: " + ex.Message); _cap = null; return false; }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        try
        {
            int bytesPerSample = _cap!.WaveFormat.BitsPerSample / 8;
            int frameBytes = bytesPerSample * _srcCh;
            int frames = e.BytesRecorded / frameBytes;
            // step is output samples per source frame. Each source frame adds it to _accum and
            // emits its mono value once per whole unit accumulated. At 44100 Hz step is about
            // 1.088, so most frames emit one sample and roughly every eleventh frame emits two. At
            // 96000 Hz step is 0.5, so every second frame emits one.
            double step = (double)TargetRate / _srcRate;
            for (int f = 0; f < frames; f++)
            {
                float mono = 0;
                int o = f * frameBytes;
                for (int ch = 0; ch < _srcCh; ch++)
                {
                    int p = o + ch * bytesPerSample;
                    // Float samples are already in the -1..1 range; other formats are read as
                    // 16-bit and scaled into that range.
                    float s = _isFloat ? BitConverter.ToSingle(e.Buffer, p) : BitConverter.ToInt16(e.Buffer, p) / 32768f;
                    mono += s;
                }
                mono /= _srcCh;
                _accum += step;
                while (_accum >= 1.0)
                {
                    _accum -= 1.0;
                    int v = (int)(mono * 32767f);
                    // The value is clamped because float loopback samples can exceed full scale.
                    _frame[_fill++] = (short)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
                    if (_fill >= FrameSamples)
                    {
                        _fill = 0;
                        // The chunk is copied so handlers can keep it while _frame is refilled.
                        var copy = new short[FrameSamples];
                        Array.Copy(_frame, copy, FrameSamples);
                        FrameReady?.Invoke(copy);
                    }
                }
            }
        }
        catch (Exception ex) { Log("data err: " + ex.Message); }
    }

    public void Dispose()
    {
        try { _cap?.StopRecording(); } catch { }
        try { _cap?.Dispose(); } catch { }
        _cap = null;
    }
}
