namespace HostAgent.Webrtc;

/// Diagnostic mode (`DALRIVIO.exe --encoder-selftest`): bring the encoder up on the production code
/// path (MTA thread, whichever encoder H264EncoderFactory picks), push synthetic frames at it
/// in-process, decode what comes out, and check against the known input. Exits 0 PASS / 2 FAIL /
/// 3 error; the report goes to the console and to C:\ProgramData\DALRIVIO\selftest.log.
///
/// Env knobs: DALRIVIO_FORCE_SW_ENCODER=1 / DALRIVIO_FORCE_HW=1 (encoder choice), DALRIVIO_TEST_W, DALRIVIO_TEST_H,
/// DALRIVIO_TEST_FRAMES, DALRIVIO_TEST_NODECODE=1 (encode only).
internal static class EncoderSelfTest
{
    public static int Run()
    {
        int rc = 1;

        // Runs on a dedicated MTA thread so Media Foundation COM calls see the same apartment as
        // live sessions. The caller's thread may be STA.
        var t = new Thread(() => { rc = RunCore(); })
        {
            IsBackground = true
        };
        t.SetApartmentState(ApartmentState.MTA);
        t.Start();
        t.Join();
        return rc;
    }

    private static int RunCore()
    {
        var sb = new System.Text.StringBuilder();
        void Log(string m) { sb.AppendLine(m); }

        int exit = 1;
        try
        {
            // ParseOr falls back to the default for unset, unparseable, zero or negative values.
            int W = ParseOr("DALRIVIO_TEST_W", 1280), H = ParseOr("DALRIVIO_TEST_H", 720);
            int frames = ParseOr("DALRIVIO_TEST_FRAMES", 90);
            byte cB = 220, cG = 90, cR = 40;              // centre square colour (BGR)
            int cx = W / 2, cy = H / 2;

            var bgra = new byte[W * H * 4];
            void PaintFrame(int m)
            {
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        int i = (y * W + x) * 4;
                        // The square is 159x159 pixels around (cx, cy), so the sampled centre
                        // pixel always lies inside it.
                        if (Math.Abs(x - cx) < 80 && Math.Abs(y - cy) < 80)
                        {
                            bgra[i] = cB; bgra[i + 1] = cG; bgra[i + 2] = cR;                 // centre square
                        }
                        else
                        {
                            // The gradient shifts by 3 per frame so every frame differs and the
                            // encoder has motion to code.
                            byte v = (byte)((x + y + m * 3) & 0xFF);                          // moving gradient
                            bgra[i] = v; bgra[i + 1] = (byte)(255 - v); bgra[i + 2] = (byte)(x & 0xFF);
                        }
                        bgra[i + 3] = 255;
                    }
                }
            }

            using var enc = H264EncoderFactory.Create(W, H, 30, 6_000_000, Log);

            using var dec = H264DecoderFactory.Create(null);

            int decFrames = 0, decW = 0, decH = 0;
            long encBytes = 0;
            int encErr = 0; string? firstEncErr = null;
            int pb = -1, pg = -1, pr = -1;   // last resolvable decoded pixel at the centre square
            double encMs = 0;
            for (int i = 0; i < frames; i++)
            {
                PaintFrame(i);
                long e0 = System.Diagnostics.Stopwatch.GetTimestamp();
                byte[] au;
                try { au = enc.Encode(bgra); }
                // One transient encoder rejection must not blow away the whole scenario — live
                // sessions must survive single-frame hardware hiccups the same way.
                catch (Exception ex)
                {
                    encErr++;
                    firstEncErr ??= ex.GetType().Name + ": " + ex.Message;
                    continue;
                }
                // Failed frames are excluded here and from the per-frame divisor reported below.
                encMs += (System.Diagnostics.Stopwatch.GetTimestamp() - e0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // Empty output is neither counted nor decoded. framesOk tolerates up to 5 such
                // frames.
                if (au.Length == 0) continue;
                encBytes += au.Length;
                // DALRIVIO_TEST_NODECODE=1 — encoder-only mode: frames count as decoded at the input
                // size and nothing is fed to the decoder.
                if (Environment.GetEnvironmentVariable("DALRIVIO_TEST_NODECODE") == "1")
                {
                    decFrames++; decW = W; decH = H; continue;
                }
                foreach (var (rw, rh, bgr) in dec.Decode(au))
                {
                    decFrames++; decW = rw; decH = rh;
                    // Decoded pixels are 3 bytes each. At 1280x720 the centre offset is (360*1280
                    // + 640)*3 = 1,384,320.
                    int o = (cy * rw + cx) * 3;
                    // Only the last decoded frame's centre is kept. Frames smaller than expected
                    // leave the previous values.
                    if (o + 2 < bgr.Length) { pb = bgr[o]; pg = bgr[o + 1]; pr = bgr[o + 2]; }
                }
                Thread.Sleep(20); // let any async decoder MFT earlier-AU output surface
            }

            // Dynamic controls — bitrate cut + forced IDR.
            bool brOk = false;
            string fkStatus = "n/a";
            try
            {
                // Runs after the timing loop. Its outcome is logged but never affects PASS/FAIL.
                brOk = enc.SetBitrate(2_000_000);
                enc.ForceKeyFrame();
                PaintFrame(frames);
                var after = enc.Encode(bgra);
                if (after.Length == 0) fkStatus = "empty";
                else if (Environment.GetEnvironmentVariable("DALRIVIO_TEST_NODECODE") == "1")
                    fkStatus = $"ok ({after.Length}B, nodecode)";
                else
                {
                    int acc = 0; foreach (var _ in dec.Decode(after)) acc++;
                    fkStatus = $"ok ({after.Length}B, decoded {acc})";
                }
            }
            catch (Exception fe) { fkStatus = "err: " + fe.Message; }

            Log($"encoder      : {enc.Name}");
            Log($"fed          : {frames} frames @ {W}x{H}");
            Log($"decoded      : {decFrames} frames @ {decW}x{decH}");
            Log($"encoded bytes: {encBytes} ({encBytes / Math.Max(1, frames)} avg/frame)");
            Log($"encode errors: {encErr} (dropped frames){(firstEncErr is null ? "" : " — first: " + firstEncErr)}");
            // Math.Max avoids dividing by zero when every frame failed.
            Log($"encode time  : {encMs / Math.Max(1, frames - encErr):F2} ms/frame");
            Log($"centre pixel : decoded B={pb} G={pg} R={pr}  (expected ~B={cB} G={cG} R={cR})");
            Log($"dynamic ctrl : SetBitrate(2Mbps)={brOk}  ForceKeyFrame+encode={fkStatus}");

            bool dimsOk = decW == W && decH == H;
            // For example, 90 frames with 2 encode errors need at least 83 decoded.
            bool framesOk = decFrames >= frames - encErr - 5; // async MFTs can hold a couple of later AUs
            // pb >= 0 means some centre pixel was read; each channel may differ by up to 59. In
            // NODECODE mode no pixel is read, so the check is passed.
            bool colourOk = Environment.GetEnvironmentVariable("DALRIVIO_TEST_NODECODE") == "1" || pb >= 0 && Math.Abs(pb - cB) < 60 && Math.Abs(pg - cG) < 60 && Math.Abs(pr - cR) < 60;
            bool pass = dimsOk && framesOk && colourOk;

            Log($"checks       : dims={dimsOk} frames={framesOk} colour={colourOk}");
            Log(pass ? "RESULT: PASS" : "RESULT: FAIL");
            exit = pass ? 0 : 2;
        }
        catch (Exception ex)
        {
            Log("RESULT: ERROR — " + ex.GetType().Name + ": " + ex.Message);
            Log(ex.StackTrace ?? "");
            exit = 3;
        }

        var text = sb.ToString();
        // Both outputs are best effort; the exit code is returned even if neither can be written.
        try { Console.WriteLine(text); } catch { }
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO");
            File.WriteAllText(@"C:\ProgramData\DALRIVIO\selftest.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + text);
        }
        catch { }
        return exit;
    }

    internal static int ParseOr(string k, int d)
        => int.TryParse(Environment.GetEnvironmentVariable(k), out int v) && v > 0 ? v : d;
}
