/*
 * Holds one trigger's configuration (threshold, hysteresis, handler, range and hold-off) and the
 * flags the sampler and generators poll. The forced flag and the armed state each sit behind their
 * own lock, because SamplingDriver's thread sets forced while generator workers read it.
 * ArmTrigger arms once and reports whether the hold-off has elapsed, and Reset prepares the state
 * for a new capture.
 */
using System;
using L = Velbebex.Common.DalDefinitions.LibFunctionsDefinitions;

public partial class TriggerController
{
    private bool triggered;

    private readonly object triggeredLock = new object();

    private bool pending;

    private readonly object forcedLock = new object();

    private ulong sampleCount;

    private double hysteresis;

    private double threshold;

    private L.TriggerHandler handler;

    private L.RangeSetting range;

    private ulong triggerSample;

    private bool fired;

    private bool forced;

    private double holdOff;

    private DateTime armedAt;

    private bool armed;

    private Guid sessionId = Guid.Empty;

    private readonly object armLock = new object();

    public TriggerController()
    {
        this.armed = false;
        this.triggered = false;
        this.sampleCount = 0ul;
    }

    public void Configure(double threshold, double hysteresis, L.TriggerHandler handler, L.RangeSetting range)
    {
        this.hysteresis = hysteresis;
        this.threshold = threshold;
        this.handler = handler;
        this.range = range;
    }

    public void SetForced(bool forced)
    {
        lock (this.forcedLock)
        {
            this.forced = forced;
        }
    }

    public bool IsForced()
    {
        bool result;
        lock (this.forcedLock)
        {
            result = this.forced;
        }
        return result;
    }

    public double GetHoldOff()
    {
        return this.holdOff;
    }

    public void SetHoldOff(double holdOff)
    {
        this.holdOff = holdOff;
    }

    public bool IsHoldOffElapsed()
    {
        bool result;
        lock (this.armLock)
        {
            double now = (double)DateTime.Now.Ticks * 100.0;
            // Ticks times 100 gives nanoseconds, so the hold-off is in nanoseconds: 2,000,000
            // means 2 ms after arming. Before arming, the result is false.
            result = (this.armed && (double)this.armedAt.Ticks * 100.0 + this.GetHoldOff() <= now);
        }
        return result;
    }

    public L.RangeSetting GetRange()
    {
        return this.range;
    }

    public bool HasHandler()
    {
        // SamplingDriver waits for a trigger only when this is true.
        return this.handler != null;
    }

    public bool IsTriggered()
    {
        bool result;
        lock (this.triggeredLock)
        {
            result = this.triggered;
        }
        return result;
    }

    public double GetThreshold()
    {
        return this.threshold;
    }

    public bool ArmTrigger()
    {
        lock (this.armLock)
        {
            // Only the first call sets the arm time, so repeated calls do not restart the
            // hold-off.
            if (!this.armed)
            {
                this.armedAt = DateTime.Now;
                this.armed = true;
            }
        }
        return this.IsHoldOffElapsed();
    }

    public void Reset()
    {
        // Threshold, hysteresis, handler, range and hold-off stay as configured, so the next
        // capture arms with the same settings.
        this.armed = false;
        this.sampleCount = 0;
        this.SetForced(false);
        this.fired = false;
        this.sessionId = Guid.Empty;
    }
}

internal delegate void TriggerCallback();
