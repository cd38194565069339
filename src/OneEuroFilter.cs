using System;
using UnityEngine;

/// <summary>
/// The 1€ filter (Casiez, Roussel and Vogel, CHI 2012): a low-pass filter whose cutoff rises with
/// the speed of the signal, so slow motion is smoothed and fast motion lags little.
/// </summary>
public class OneEuroFilter
{
    private float freq, mincutoff, beta, dcutoff;
    private readonly LowPass x = new LowPass();
    private readonly LowPass dx = new LowPass();
    private float lastTime = -1f;

    public OneEuroFilter(float freq, float mincutoff = 1.0f, float beta = 0.0f, float dcutoff = 1.0f)
    {
        UpdateParams(freq, mincutoff, beta, dcutoff);
    }

    public void UpdateParams(float freq, float mincutoff = 1.0f, float beta = 0.0f, float dcutoff = 1.0f)
    {
        this.freq = freq;
        this.mincutoff = mincutoff;
        this.beta = beta;
        this.dcutoff = dcutoff;
    }

    /// <summary>A timestamp of -1 keeps the set frequency; two real timestamps derive it.</summary>
    public float Filter(float value, float timestamp = -1f)
    {
        if (lastTime != -1f && timestamp != -1f && timestamp > lastTime) freq = 1f / (timestamp - lastTime);
        lastTime = timestamp;
        // The first sample has no speed, so it passes through unchanged.
        float speed = x.Started ? (value - x.LastRaw) * freq : 0f;
        float edx = dx.Filter(speed, Alpha(dcutoff));
        float cutoff = mincutoff + beta * Math.Abs(edx);
        return x.Filter(value, Alpha(cutoff));
    }

    private float Alpha(float cutoff)
    {
        float te = 1f / freq;
        float tau = 1f / (2f * Mathf.PI * cutoff);
        return 1f / (1f + tau / te);
    }

    private sealed class LowPass
    {
        public bool Started;
        public float LastRaw;
        private float smoothed;

        public float Filter(float value, float alpha)
        {
            smoothed = Started ? alpha * value + (1f - alpha) * smoothed : value;
            Started = true;
            LastRaw = value;
            return smoothed;
        }
    }
}

/// <summary>
/// The 1€ filter for the vector types BridgeCore filters: every component gets a filter of its own.
/// </summary>
public class OneEuroFilter<T> where T : struct
{
    private readonly OneEuroFilter[] axes;

    public OneEuroFilter(float freq, float mincutoff = 1.0f, float beta = 0.0f, float dcutoff = 1.0f)
    {
        int count = typeof(T) == typeof(Vector3) ? 3
            : typeof(T) == typeof(Quaternion) ? 4
            : throw new NotSupportedException("OneEuroFilter<" + typeof(T).Name + ">");
        axes = new OneEuroFilter[count];
        for (int i = 0; i < count; i++) axes[i] = new OneEuroFilter(freq, mincutoff, beta, dcutoff);
    }

    public T Filter(T value, float timestamp = -1f)
    {
        if (value is Vector3 v)
            return (T)(object)new Vector3(axes[0].Filter(v.x, timestamp), axes[1].Filter(v.y, timestamp), axes[2].Filter(v.z, timestamp));
        // The components of a rotation are smoothed alone; the caller renormalizes the result.
        var q = (Quaternion)(object)value;
        return (T)(object)new Quaternion(axes[0].Filter(q.x, timestamp), axes[1].Filter(q.y, timestamp),
                                         axes[2].Filter(q.z, timestamp), axes[3].Filter(q.w, timestamp));
    }
}
