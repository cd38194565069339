/*
 * Filters a 3D point by running three independent OneEuroFilter instances, one per axis, all with
 * the same settings.
 */
using UnityEngine;

/// <summary>Vector3 的三路包装。</summary>
public class OneEuroFilter3
{
    private OneEuroFilter fx, fy, fz;

    public OneEuroFilter3(float freq, float mincutoff = 1.0f, float beta = 0.0f, float dcutoff = 1.0f)
    {
        fx = new OneEuroFilter(freq, mincutoff, beta, dcutoff);
        fy = new OneEuroFilter(freq, mincutoff, beta, dcutoff);
        fz = new OneEuroFilter(freq, mincutoff, beta, dcutoff);
    }

    public Vector3 Filter(float x, float y, float z, float timestamp = -1)
    {
        // All three axes get the same timestamp and UpdateParams changes all three together, so
        // the axes stay in step.
        return new Vector3(fx.Filter(x, timestamp), fy.Filter(y, timestamp), fz.Filter(z, timestamp));
    }

    public void UpdateParams(float freq, float mincutoff = 1.0f, float beta = 0.0f, float dcutoff = 1.0f)
    {
        fx.UpdateParams(freq, mincutoff, beta, dcutoff);
        fy.UpdateParams(freq, mincutoff, beta, dcutoff);
        fz.UpdateParams(freq, mincutoff, beta, dcutoff);
    }
}
