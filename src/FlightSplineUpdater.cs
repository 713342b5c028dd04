using UnityEngine;
using UnityEngine.Splines;

/// <summary>
/// Converts a SplineContainer from one WorldCoordinate to another as the player moves
/// </summary>
public class FlightSplineUpdater : MonoBehaviour
{
    /// <summary>
    /// Reposition is skipped until Sync has been called, because commonData is null before then.
    /// </summary>
    private CommonData commonData;
    private SplineContainer container;
    private WorldCoordinate anchorCoord;

    [SerializeField] private Color gizmoColor = Color.magenta;
    [SerializeField] private Vector3 gizmoOffset = new Vector3(0, 0.1f, 0f);

    /// <summary>
    /// Syncs up our anchor coordinate and the spline container to draw
    /// </summary>
    /// <param name="commonData"></param>
    /// <param name="container"></param>
    public void Sync(CommonData commonData, SplineContainer container)
    {
        this.commonData = commonData;
        this.container = container;
        // The anchor is the player's position at sync time; the spline's knots are expressed
        // relative to this point from then on.
        this.anchorCoord = commonData.PlayerData.PlayerWorldCoord;
    }

    public void SetElevationOffset(float elevationFeet)
    {
    }

    private void Update()
    {
        // Update position of spline container based on player logical offset
        Reposition();
    }

    public void Reposition()
    {
        if (!commonData) return;

        // Update Position
        Vector3 unityPos = TransformUtilities.TransformCoord(anchorCoord, commonData.PlayerData);
        // Moving the transform shifts the whole spline with the player, so no knots are rewritten.
        transform.position = unityPos;

        // Update Scale (Latitude compression)
        float coordLatCos = Mathf.Cos(Mathf.Deg2Rad * anchorCoord.LatitudeFloat);
        float playerLatCos = Mathf.Cos(Mathf.Deg2Rad * commonData.PlayerData.PlayerWorldCoord.LatitudeFloat);
        // East-west scale follows the ratio of cosines at the two latitudes; near the poles, where
        // the anchor cosine is nearly zero, the ratio is forced to 1 to avoid a blow-up.
        float latRatio = Mathf.Abs(coordLatCos) > 1e-6f ? (playerLatCos / coordLatCos) : 1f;
        transform.localScale = new Vector3(latRatio, 1f, 1f);
    }

    protected void OnDrawGizmosSelected()
    {
        if (!commonData || !container) return;

        var spline = container.Spline;
        if (spline == null || spline.Count < 1) return;

        Gizmos.color = gizmoColor;
        WorldCoordinate playerPos = commonData.PlayerData.PlayerWorldCoord;

        // We must calculate the points manually because this is an Editor loop
        Vector3 p0 = Transform(spline[0], playerPos);
        for (int i = 1; i < spline.Count; i++)
        {
            Vector3 p1 = Transform(spline[i], playerPos);
            Gizmos.DrawLine(p0, p1);
            p0 = p1;
        }
    }

    private Vector3 Transform(BezierKnot knot, WorldCoordinate targetAnchor)
    {
        Vector3 relativePos = TransformUtilities.TransformPosition(anchorCoord, targetAnchor, knot.Position);
        Vector3 offset = gizmoOffset;
        return relativePos + offset;
    }
}
