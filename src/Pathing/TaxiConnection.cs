/*
 * Holds one directed link from a taxi point to its endPoint: the path type, width, gate flag, the
 * icao label with double quotes removed, and a distance and unit direction that are cached from an
 * origin. It also keeps a flow weight that decays over time. ClaimFlow decays the old weight to
 * now and then adds one. FlowWeight halves the weight every FlowHalfLifeSeconds, and ClearFlow
 * resets it.
 */
using UnityEngine;

namespace Pathing
{

	/// <summary>
	/// Describes a connection to another taxipoint - such as its position, whether it is a gate, the icao name, and more
	/// </summary>
	public class TaxiConnection
	{
        public string icao;
        public bool isGate;
        public PathType pathType;
        public float widthFeet;
        public TaxiPoint endPoint;
        public float dist;
        public Vector3 outgoingDir;
        public enum PathType { None, Taxi, Runway, Parking, Path, Closed, Vehicle, Road, Line }
        /// <summary>
        /// A weight claimed at time t is worth half as much at t + 420 s.
        /// </summary>
        public const float FlowHalfLifeSeconds = 420f;
        /// <summary>
        /// Serves both as the largest raw weight and as a cutoff counted in half-lives. After 8
        /// half-lives (3360 s), FlowWeight reports 0.
        /// </summary>
        private const float flowWeightCap = 8f;
        /// <summary>
        /// Negative infinity marks a connection that has never been claimed, or has been cleared.
        /// </summary>
        private float flowStampTime = float.NegativeInfinity;
        private float flowWeightRaw = 0f;
        /// <summary>
        /// Worked example: raw 2 stamped at t = 100 and queried at t = 520 gives elapsed = 1, so
        /// the result is 2 × 0.5 = 1.
        /// </summary>
        public float FlowWeight(float now)
        {
            if (float.IsNegativeInfinity(flowStampTime)) { return 0f; }
            float elapsed = (now - flowStampTime) / FlowHalfLifeSeconds;
            if (elapsed >= flowWeightCap) { return 0f; }
            return flowWeightRaw * Mathf.Pow(0.5f, elapsed);
        }
        /// <summary>
        /// A single claim of weight 1 reads 0.25 at exactly 840 s, so HasFlow stays true for just
        /// under two half-lives.
        /// </summary>
        public bool HasFlow { get { return FlowWeight(Time.time) > 0.25f; } }

        public void ClaimFlow()
        {
            float now = Time.time;
            // Three claims at the same instant give weight 3. Repeated claims stop at 8.
            flowWeightRaw = Mathf.Min(FlowWeight(now) + 1f, flowWeightCap);
            flowStampTime = now;
        }

        public void ClearFlow()
        {
            flowWeightRaw = 0f;
            flowStampTime = float.NegativeInfinity;
        }

		public TaxiConnection(TaxiPoint endPoint, string icao, bool isGate, int pathType, float widthFeet)
		{
            this.endPoint = endPoint;
            this.isGate = isGate;
            // Integers outside the enum's defined values become None.
            this.pathType = System.Enum.IsDefined(typeof(PathType), pathType) ? (PathType)pathType : PathType.None;
            // icao must be non-null, because calling Replace on null throws.
            this.icao = icao.Replace("\"", string.Empty);
            this.widthFeet = widthFeet;
		}

        public void SetToGate()
        {
            isGate = true;
        }

        /// <summary>
        /// endPoint.LocalPosition has y = 0. A zero-length offset gives Unity's zero vector as the
        /// direction.
        /// </summary>
        public void RecalculateDistances(Vector3 origin)
        {
            dist = Vector3.Distance(origin, endPoint.LocalPosition);
            outgoingDir = (endPoint.LocalPosition - origin).normalized;
        }

        /// <summary>
        /// Returns if the taxipoint being queried is the end point of this taxilink
        /// </summary>
        /// <param name="queryPoint"></param>
        /// <returns></returns>
        public bool ReturnIsEndPoint(TaxiPoint queryPoint)
        {
            if (queryPoint == endPoint) { return true; }
            return false;
        }
    }
}
