using System.Diagnostics;
using TelveTor.Core.Engine;
using TelveTor.Windows.Input;

namespace TelveTor.Windows.Vision;

// Drives the mouse from head pose. Runs on its own thread at a fixed rate: a cursor
// needs a high update rate to feel attached to the head.
//
// Why relative motions and not absolute cursor placement: absolute would need the
// display size and would fight the physical mouse; relative motions just add, and the
// accumulator below carries the sub-pixel remainder so a slow lean still moves the
// cursor instead of rounding to zero forever.
public sealed class HeadMouseDriver : IDisposable
{
    private readonly HeadCamera _camera;
    private readonly Thread _thread;
    private volatile bool _stop;
    // Gate: the cursor only moves while this returns true.
    public Func<bool> Allowed { get; set; } = () => false;

    /// <summary>
    /// The thread starts here and runs until Dispose. Allowed defaults to false, so the cursor
    /// stays still until a gate is set.
    /// </summary>
    public HeadMouseDriver(HeadCamera camera)
    {
        _camera = camera;
        _thread = new Thread(Loop) { IsBackground = true, Name = "head-mouse", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0, carryX = 0, carryY = 0;
        while (!_stop)
        {
            // A sleep of 15 ms gives at most about 66 ticks a second; the real interval depends on
            // timer resolution.
            Thread.Sleep(15);
            var now = clock.Elapsed.TotalSeconds;
            // On the first tick last is 0, so dt is just the first sleep.
            var dt = Math.Min(now - last, 0.1);   // a stalled frame must not lurch the cursor
            last = now;

            var (vx, vy) = _camera.Velocity();
            // The remainder is dropped while idle or gated, so re-enabling cannot jump by a stale
            // fraction.
            if (vx == 0 && vy == 0 || !Allowed()) { carryX = carryY = 0; continue; }

            // Carry the fractional part forward; without it any speed under
            // 1 px/frame cannot move the cursor.
            carryX += vx * dt; carryY += vy * dt;
            // The cast truncates toward zero. For example, 2.7 moves 2 and keeps 0.7, and -1.4
            // moves -1 and keeps -0.4.
            var ix = (int)carryX; var iy = (int)carryY;
            carryX -= ix; carryY -= iy;
            if (ix != 0 || iy != 0) KeyboardMouseOutput.MoveRelative(ix, iy);
        }
    }

    public void Dispose()
    {
        _stop = true;
        // The thread is a background thread, so if the join times out it still does not keep the
        // process alive.
        _thread.Join(500);
    }
}
