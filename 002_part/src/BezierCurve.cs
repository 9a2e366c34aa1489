/*
 * Samples a Bezier or cubic Hermite curve into a list of straight arcs and answers position,
 * rotation and projection queries by distance along those arcs. BuildCurve must run before any
 * query. It evaluates GetPointAtTime at steps of PrecisionStep and stores each arc's start point,
 * length, running length, direction and rotation. It then appends a zero-length end arc, and
 * ImproveCurve turns the turn angles between arcs into SpeedCoef values and RequestedTimeCoef. The
 * overloads that take a reference arc walk to neighbouring arcs from it instead of scanning from
 * the start, so callers can pass back the arc they got last time.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

/*
 * A class implementing a mathematical bezier curve
 * 
 */
[Serializable]
public class BezierCurve : System.ICloneable
{
    /// <summary>
    /// Both control-point constructors set Bezier and the point-and-velocity constructor sets
    /// Hermite; GetPointAtTime picks its formula from this value.
    /// </summary>
    public enum CurveType { Bezier, Hermite };
    
    public CurveType Type { get; private set; }
    
    /// <summary>
    /// One straight sample of the curve, running from Position along Direction for Length units;
    /// AccumulatedLength is the curve distance at its start, so the arc covers the range
    /// [AccumulatedLength, AccumulatedLength + Length).
    /// </summary>
    public class BezierCurveArcData : System.ICloneable
    {
        public BezierCurveArcData(int index, Vector3 position, float length, float accumulatedLength, Vector3 direction, Vector3 previousUp)
        {
            Index = index;
            Position = position;
            Length = length;
            AccumulatedLength = accumulatedLength;
            // The up vector is only a hint for LookRotation; BuildCurve passes the interpolated up
            // vector for the point where this arc starts.
            Rotation = Quaternion.LookRotation(direction, previousUp);
            Direction = direction;
            // These are starting values: BuildCurve replaces RelativeAngle with the angle in
            // degrees to the previous arc for every arc except the first, and ImproveCurve lowers
            // SpeedCoef.
            RelativeAngle = 1;
            SpeedCoef = 1;
        }

        public int Index { get; set; }

        public Vector3 Position { get; set; }

        public float Length { get; set; }

        public float AccumulatedLength { get; set;}

        public float RelativeAngle { get; set; }
        
        public float SpeedCoef { get; set; }

        public Quaternion Rotation { get; set; }

        public Vector3 Direction { get; set; }

        public object Clone()
        {
            // Every property is an int, float or Unity struct, so the memberwise copy does not
            // share state with the original.
            BezierCurveArcData BezierCurveArcDatacopy = (BezierCurveArcData)this.MemberwiseClone();
            return BezierCurveArcDatacopy;
        }
    }

    /// <summary>
    /// For Hermite curves holds start point, start tangent, end point and end tangent in that
    /// order; for Bezier curves it holds any number of points, of which BuildCurve needs at least
    /// 2.
    /// </summary>
    private Vector3[] controlPoints;

    /// <summary>
    /// Filled by BuildCurve in curve order; each element's Index equals its list position, which
    /// the neighbour walks in the lookup and projection methods rely on.
    /// </summary>
    private List<BezierCurveArcData> arcData;

    /*! \brief
     * precision is the advancement of the build curve loop, for each iteration where the current time goes from 0 to 1, 
     * we add another iteration with a slightly different time (time + precision) from witch we compute the current direction for this precision step.
     * This allow to not having an edgy curve when breaking the curve down into points,
     * the inconvenient is if you use a too small precision, the process of building the curve will totally destroy the performance until bug.
     * */
    public float PrecisionStep { get; set; } 

    public float CurveLength { get; private set; }

    /// <summary>
    /// Reset to 1 by BuildCurve, then raised by ImproveCurve for every arc that is slowed by its
    /// turn angle.
    /// </summary>
    public float RequestedTimeCoef { get; set; }

    /// <summary>
    /// Turn angle in degrees at which an arc's speed reduction in ImproveCurve reaches 1, before
    /// clamping.
    /// </summary>
    public float CriticalAbsAngle { get; set; }

    /// <summary>
    /// Upper bound on the speed reduction ImproveCurve applies to a single arc.
    /// </summary>
    public float TimeCoefMaxByArc { get; set; }

    /* properties allowing you to advance into the curve thanks to a rotation at the beggining and end of the curve
     * */
    public Quaternion InitialRotation { get; private set; }
    public Quaternion FinalRotation { get; private set; }
    
    /// <summary>
    /// Keeps a reference to the caller's array; nothing is sampled until BuildCurve runs.
    /// </summary>
    public BezierCurve(Vector3[] ctrlPoints, float precision, float criticalAbsAngle, float timeCoefMaxByArc)
    {
        controlPoints = ctrlPoints;
        arcData = new List<BezierCurveArcData>();
        PrecisionStep = precision;
        CurveLength = 0;
        Type = CurveType.Bezier;
        CriticalAbsAngle = criticalAbsAngle;
        TimeCoefMaxByArc = timeCoefMaxByArc;
        RequestedTimeCoef = 1;
        InitialRotation = Quaternion.identity;
        FinalRotation = Quaternion.identity;
    }

    public BezierCurve(Vector3[] ctrlPoints, float precision, float criticalAbsAngle, float timeCoefMaxByArc,
                            Quaternion initialRotation, Quaternion finalRotation)
    {
        controlPoints = ctrlPoints;
        arcData = new List<BezierCurveArcData>();
        PrecisionStep = precision;
        CurveLength = 0;
        Type = CurveType.Bezier;
        CriticalAbsAngle = criticalAbsAngle;
        TimeCoefMaxByArc = timeCoefMaxByArc;
        RequestedTimeCoef = 1;
        InitialRotation = initialRotation;
        FinalRotation = finalRotation;
    }

    /// <summary>
    /// The velocities serve as the Hermite tangents and as the look directions of the start and end
    /// rotations.
    /// </summary>
    public BezierCurve(Vector3 startingPoint, Vector3 startingVelocity, Vector3 endingPoint, Vector3 endingVelocity, 
        float precision, float criticalAbsAngle, float timeCoefMaxByArc)
    {
        controlPoints = new Vector3[] { startingPoint, startingVelocity, endingPoint , endingVelocity};
        arcData = new List<BezierCurveArcData>();
        PrecisionStep = precision;
        CurveLength = 0;
        Type = CurveType.Hermite;
        CriticalAbsAngle = criticalAbsAngle;
        TimeCoefMaxByArc = timeCoefMaxByArc;
        RequestedTimeCoef = 1;
        InitialRotation = Quaternion.LookRotation(startingVelocity, Vector3.up);
        FinalRotation = Quaternion.LookRotation(endingVelocity, Vector3.up);
    }
    
    public Vector3[] ControlPoints
    {
        get
        {
            return controlPoints;
        }
    }

    /// <summary>
    /// Clone the bezier curve.
    /// </summary>
    /// <returns>New bezierCurve instance.</returns>
    public object Clone()
    {
        // MemberwiseClone is shallow: the copy shares the controlPoints array and the arcData
        // list, so calling BuildCurve on either one rebuilds the arcs seen by both.
        BezierCurve BezierCurvecopy = (BezierCurve)this.MemberwiseClone();
        return BezierCurvecopy;
    }

    /// <summary>
    /// Clears earlier results first, so it can run again after the control points or PrecisionStep
    /// change. With fewer than 2 control points it logs an error and leaves the arc list empty and
    /// CurveLength at 0.
    /// </summary>
    public void BuildCurve()
    {
        arcData.Clear();
        CurveLength = 0;
        RequestedTimeCoef = 1f;
        if (ControlPoints.Length < 2)
        {
            Diagnostics.LogError("[BezierCurve] BuildCurve: the curve needs at least 2 control points to be built.");
            return;
        }
        
        // currentUp and finalUp are the up axes of the start and end rotations; tmpInc is the up
        // hint for the next arc and starts at currentUp.
        Vector3 crtDir = Vector3.forward, currentUp = InitialRotation * Vector3.up, finalUp = FinalRotation * Vector3.up, tmpInc = currentUp;

        // The last sampled arc is stretched to end exactly at t = 1; the final zero-length arc
        // added below only carries the end rotation.
        for (float t = 0; t < 1; t += PrecisionStep)
        {
            // Example with PrecisionStep 0.25: t = 0, 0.25 and 0.5 give tNext 0.25, 0.5 and 0.75.
            // At t = 0.75, 0.75 + 0.375 >= 1, so tNext becomes 1 and the loop breaks, giving four
            // sampled arcs plus the end arc. The last sampled arc therefore spans between half a
            // step and one and a half steps.
            float tNext = t + PrecisionStep * 1.5f >= 1f ? 1f : t + PrecisionStep;
            var p1 = GetPointAtTime(t);
            var p2 = GetPointAtTime(tNext);
            // The chord between two samples; its length approximates the curve length on that
            // interval, so CurveLength is a sum of chords that gets closer to the true length as
            // PrecisionStep shrinks.
            crtDir = p2 - p1;
            float distance = crtDir.magnitude;            
            crtDir = Vector3.Normalize(crtDir);

            // CurveLength is read before this arc's distance is added, so AccumulatedLength is the
            // distance at the arc's start.
            BezierCurveArcData arcDataAux = new BezierCurveArcData(arcData.Count, p1, distance, CurveLength, crtDir, tmpInc);
            CurveLength += distance;
            if (arcData.Count > 0)
            {
                BezierCurveArcData previousArcData = arcData[arcData.Count -1];
                // Vector3.Angle gives an unsigned angle in degrees from 0 to 180; the first arc
                // keeps the constructor's default of 1.
                float angle = Vector3.Angle(previousArcData.Direction, arcDataAux.Direction);
                arcDataAux.RelativeAngle = angle;
            }

            //add the new arcData and search if it change the speed coef of the others
            arcData.Add(arcDataAux);

            // currentUp never changes, so the hint is a straight lerp from the start up vector to
            // the end up vector by curve parameter, not by distance; it is used by the arc that
            // starts at tNext.
            Vector3 tmp = Vector3.Lerp(currentUp, finalUp, tNext);
            // When the two up vectors are nearly opposite, the lerp can pass close to zero; the
            // previous hint is then kept so LookRotation still gets a usable up vector.
            if(tmp.sqrMagnitude > 0.0001f)
                tmpInc = Vector3.Normalize(tmp);

            if (tNext >= 1f)
                break;
        }

        //In order to make a good rotation, we add the last Arc -> last position
        BezierCurveArcData arcDataAux2 = new BezierCurveArcData(arcData.Count, GetPointAtTime(1), 0, CurveLength, crtDir, finalUp);
        // The end arc has length 0 and starts at CurveLength, so distance lookups never land
        // inside it. It reuses the last chord direction, giving a relative angle of about 0, and
        // takes the final up vector, so its rotation is the one the last sampled arc slerps
        // toward.
        if (arcData.Count > 0)
        {
            BezierCurveArcData previousArcData = arcData[arcData.Count - 1];
            float angle = Vector3.Angle(previousArcData.Direction, arcDataAux2.Direction);
            arcDataAux2.RelativeAngle = angle;
        }

        arcData.Add(arcDataAux2);

        // Runs only after every arc exists, because it divides by the finished CurveLength.
        ImproveCurve();
    }
    
    /// <summary>
    /// Maps a distance along the curve to a point on the arcs and a rotation slerped from the arc's
    /// rotation toward the next arc's by the fraction covered. Returns true only when that slerp
    /// happened. At or beyond CurveLength it gives the end arc's position and rotation but returns
    /// false. On a zero-length or last arc the rotation stays identity, and a failed lookup leaves
    /// zero and identity.
    /// </summary>
    public bool GetCurvePositionAndRotation(float distance, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        if (distance >= CurveLength)
        {
            //we set the last position
            var lastData = arcData[arcData.Count - 1];
            position = lastData.Position;
            rotation = lastData.Rotation;
        }
        else
        {
            // Scans from the first arc; through ref, distance becomes the offset inside the arc
            // that was found.
            int index = GetArcDataIndexByDistance(ref distance, null);

            if (index >= 0)
            {
                var data = arcData[index];

                position = data.Position;
                position += data.Direction * distance;

                if (data.Length != 0 && index < arcData.Count - 1)
                {
                    // Example: an arc of length 2 with an offset of 0.5 gives coef 0.25, a quarter
                    // of the way from this arc's rotation to the next arc's.
                    float coef = distance / data.Length;

                    var nextData = arcData[index + 1];

                    rotation = Quaternion.Slerp(data.Rotation, nextData.Rotation, coef);



                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Behaves like the overload above, but the search starts from referenceArc and the arc found
    /// is written back into it, so successive calls with growing distances only step over a few
    /// arcs each. A null referenceArc falls back to the scan from the first arc.
    /// </summary>
    public bool GetCurvePositionAndRotation(float distance, ref BezierCurveArcData referenceArc, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        if (distance >= CurveLength)
        {
            //we set the last position
            var lastData = arcData[arcData.Count - 1];
            referenceArc = lastData;
            position = lastData.Position;
            rotation = lastData.Rotation;
        }
        else
        {
            int index = GetArcDataIndexByDistance(ref distance, referenceArc);

            if (index >= 0)
            {
                var data = arcData[index];
                referenceArc = data;
                position = data.Position;
                position += data.Direction * distance;

                if (data.Length != 0 && index < arcData.Count - 1)
                {
                    float coef = distance / data.Length;

                    var nextData = arcData[index + 1];

                    rotation = Quaternion.Slerp(data.Rotation, nextData.Rotation, coef);

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Projects a world position onto the arc polyline by walking from referenceArc to neighbouring
    /// arcs, and returns the arc holding the projection, or null when no reference arc is given.
    /// The dot product with an arc's direction gives the position's offset along that arc: below 0
    /// moves to the previous arc, and at or beyond the arc's length moves to the next.
    /// </summary>
    public BezierCurveArcData GetPositionProjectionOnCurve(Vector3 position, BezierCurveArcData referenceArc,
                                        out Vector3 projection, out Quaternion projectionRotation)
    {
        projection = position;
        projectionRotation = Quaternion.identity;

        if (referenceArc == null)
        {
            Diagnostics.LogWarning("[BezierCurve] GetPositionProjectionOnCurve: we need a reference arc to compute a position projection");
            return null;
        }

        var tmp = referenceArc;
        BezierCurveArcData correctArc = null;
        var correctArcfound = false;
        // Index of the arc just left. Coming back to it means the position lies in the gap outside
        // a corner between two arcs, so the walk stops there at offset 0 instead of bouncing
        // between them forever; the first step can never revisit the starting index.
        var tmpPreviousIndex = tmp.Index;
        float distanceFromNewPosition = 0;
        while (!correctArcfound)
        {
            var xm = position - tmp.Position;

            distanceFromNewPosition = Vector3.Dot(tmp.Direction, xm);

            //if we are on the curve
            if (distanceFromNewPosition >= 0 && distanceFromNewPosition < tmp.Length)
            {
                projection = tmp.Position + tmp.Direction * distanceFromNewPosition;
                correctArcfound = true;
                break;
            }
            else
            {
                if (distanceFromNewPosition < 0)
                {
                    var previousIndex = tmp.Index - 1;
                    if (previousIndex >= 0)
                    {
                        if (previousIndex == tmpPreviousIndex)//si on a deja passÃ© cette route: bloque dans un cul de sac
                        {
                            distanceFromNewPosition = 0;
                            correctArcfound = true;
                            break;
                        }
                        else
                        {
                            tmpPreviousIndex = tmp.Index;
                            tmp = arcData[previousIndex];
                        }
                    }
                    else
                    {
                        // Before the first arc the offset is negative; it is clamped to 0 below,
                        // so the projection is the start of the curve.
                        tmp = arcData[0];
                        correctArcfound = true;
                        break;
                    }
                }
                else
                {
                    var nextIndex = tmp.Index + 1;
                    if (nextIndex < arcData.Count)
                    {
                        if (nextIndex == tmpPreviousIndex)//au prochaine on voit qu'on va la meme position on met en preche position
                        {
                            tmp = arcData[nextIndex];
                            distanceFromNewPosition = 0;
                            correctArcfound = true;
                            break;
                        }
                        else
                        {
                            tmpPreviousIndex = tmp.Index;
                            tmp = arcData[nextIndex];
                        }
                    }
                    else
                    {
                        // Here the current arc is the zero-length end arc and its positive offset
                        // is kept, so the projection lies on the line through the end point along
                        // the last direction.
                        tmp = arcData[arcData.Count - 1];
                        correctArcfound = true;
                        break;
                    }
                }
            }
        }

        if (correctArcfound)
        {
            correctArc = tmp;
            // Only the stop at the first arc can still carry a negative offset at this point.
            if (distanceFromNewPosition < 0)
                distanceFromNewPosition = 0;
            projection = correctArc.Position + correctArc.Direction * distanceFromNewPosition;

            // Zero-length arcs and the end arc leave the rotation at identity, as in
            // GetCurvePositionAndRotation.
            if (correctArc.Length != 0 && correctArc.Index < arcData.Count - 1)
            {
                float coef = distanceFromNewPosition / correctArc.Length;

                var nextData = arcData[correctArc.Index + 1];

                projectionRotation = Quaternion.Slerp(correctArc.Rotation, nextData.Rotation, coef);
            }
        }

        return correctArc;
    }

    public int GetArcsCount()
    {
        return arcData.Count;
    }

    public BezierCurveArcData GetArcByIndex(int arcIndex)
    {
        if(0 <= arcIndex && arcIndex < arcData.Count)
        {
            return arcData[arcIndex];
        }

        return null;
    }

    /// <summary>
    /// localPercent is the curve parameter from 0 to 1, not a fraction of length, so equal steps in
    /// it give arcs of unequal length where the curve speeds up or slows down.
    /// </summary>
    public Vector3 GetPointAtTime(float localPercent)
    {
        //bezier
        if (Type == CurveType.Bezier)
            return GetBezierPoint(ControlPoints.Length - 1, 0, localPercent);
        else //herminte
            return GetHermitePoint(localPercent);
    }

    /// <summary>
    /// De Casteljau recursion: the point for control points currentIndex through currentIndex +
    /// lastIndex is the lerp by time of the points of its two overlapping sub-ranges. Example with
    /// (0,0,0), (1,2,0), (2,0,0) at time 0.5: the sub-ranges give (0.5,1,0) and (1.5,1,0), whose
    /// midpoint (1,1,0) is returned. Each level calls itself twice, so n + 1 points cost 2^n leaf
    /// calls.
    /// </summary>
    private Vector3 GetBezierPoint(int lastIndex, int currentIndex, float time)
    {
        if (lastIndex == 0)
            return ControlPoints[currentIndex];

        Vector3 point1 = GetBezierPoint(lastIndex - 1, currentIndex, time);
        Vector3 point2 = GetBezierPoint(lastIndex - 1, currentIndex + 1, time);

        return new Vector3((1-time)*point1.x+time*point2.x, (1-time)*point1.y+time*point2.y, (1-time)*point1.z+time*point2.z);
    }

    /*!
    *
    - Function that returns the [Hermite](https://en.wikipedia.org/wiki/Cubic_Hermite_spline)
    point
     */
    private Vector3 GetHermitePoint(float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;

        // Indices 0 and 2 are the start and end points and indices 1 and 3 are the start and end
        // tangents, so t = 0 returns index 0 and t = 1 returns index 2.
        Vector3 p0 = ControlPoints[0];
        Vector3 p1 = ControlPoints[1];
        Vector3 p2 = ControlPoints[2];
        Vector3 s0 = ControlPoints[3];

        // Cubic Hermite basis weights, in order: 2t^3 - 3t^2 + 1, t^3 - 2t^2 + t, -2t^3 + 3t^2 and
        // t^3 - t^2.
        return p0 * (2 * t3 - 3 * t2 + 1)
            + p1 * (t3 - 2 * t2 + t)
            + p2 * (-2 * t3 + 3 * t2)
            + s0 * (t3 - t2);
    }

    /// <summary>
    /// Turns each arc's turn angle into a slowdown. SpeedCoef becomes 1 - clamp(RelativeAngle /
    /// CriticalAbsAngle, 0, TimeCoefMaxByArc), and RequestedTimeCoef gains relativeLength /
    /// SpeedCoef - relativeLength, the extra share of time that arc needs at the reduced speed.
    /// Example: an arc of length 2 on a curve of length 10 that turns 30 degrees, with
    /// CriticalAbsAngle 60 and TimeCoefMaxByArc 0.8, gets SpeedCoef 0.5 and adds 0.2 / 0.5 - 0.2 =
    /// 0.2.
    /// </summary>
    private void ImproveCurve()
    {
        for (int i = 0; i < arcData.Count; i++)
        {
            var arcReference = arcData[i];

            float relativeLength = arcReference.Length / CurveLength;
            float speedIncrement = Mathf.Clamp(arcReference.RelativeAngle / CriticalAbsAngle, 0f, TimeCoefMaxByArc);

            // The first arc still has the default RelativeAngle of 1, so it is slowed slightly as
            // well.
            arcReference.SpeedCoef -= speedIncrement;
            RequestedTimeCoef += (relativeLength / arcReference.SpeedCoef) - relativeLength;
        }
    }

    /// <summary>
    /// Finds the arc whose range holds distance, rewrites distance as the offset into that arc and
    /// returns the arc's index, or -1 when the curve is not built. At or beyond CurveLength it
    /// returns the end arc and leaves distance unchanged.
    /// </summary>
    private int GetArcDataIndexByDistance(ref float distance, BezierCurveArcData referenceArc)
    {
        if (arcData.Count == 0)
        {
            Diagnostics.LogWarning("[BezierCurve] GetArcDataByDistance: the curve is not built.");
            return -1;
        }


        if (distance >= CurveLength)
        {
            return arcData.Count - 1;
        }
        else if(referenceArc == null)
        {
            float lengthAccum = 0.0f;
            // Example: arc lengths 2, 3 and 4 with distance 4. The sum first exceeds 4 when it
            // reaches 5 at index 1, so distance becomes 4 - (5 - 3) = 1 and 1 is returned.
            for(int i = 0; i < arcData.Count; i ++)
            {
                lengthAccum += arcData[i].Length;
                if(distance < lengthAccum)
                {
                    distance = distance - (lengthAccum - arcData[i].Length);
                    return i;
                }
            }
        }
        else
        {   
            var tmp = referenceArc;
            bool correctFound = false;
             
            while (!correctFound)
            {
                // Zero-length arcs never satisfy this range, so the walk steps over them.
                if (distance >= tmp.AccumulatedLength 
                    && distance < tmp.AccumulatedLength+tmp.Length)
                {
                    correctFound = true;               
                    break;
                }
                else
                {
                    if (distance < tmp.AccumulatedLength)
                    {
                        var previousIndex = tmp.Index - 1;

                        if (previousIndex >= 0)
                        {
                            tmp = arcData[previousIndex];
                        }
                        else
                        {//should never happend, for security
                            tmp = arcData[0];
                            correctFound = true;
                            break;
                        }
                    }
                    else
                    {
                        var nextIndex = tmp.Index + 1;
                        if (nextIndex < arcData.Count)
                        {
                            tmp = arcData[nextIndex];
                        }
                        else
                        {//should never happend, for security
                            tmp = arcData[arcData.Count - 1];
                            correctFound = true;
                            break;
                        }
                    }
                }
            }

            if (correctFound)
            {
                // Converts the absolute distance into the offset inside the arc that was found.
                distance = distance - tmp.AccumulatedLength;
                return tmp.Index;
            }


        }

        return arcData.Count - 1;
    }


}
