/*
 * Places a trail of arrow SimObjects along the player's taxi readback path and removes them as the
 * player taxis past. Show reads the path, and BuildAndInject walks its segments at a fixed step.
 * For each arrow, InjectArrow records a marker and requests a SimObject, whose id arrives later in
 * OnArrowSpawned. The arrows list is shared state: Hide, Refresh and the timed cull in Update
 * remove entries and flag them removed. A spawn that completes after its marker was dropped is
 * therefore removed at once. Toggle and readback-update events drive showing and rebuilding.
 */
using System.Collections.Generic;
using Pathing;
using TrafficAI;
using UnityEngine;

public class PlayerTaxiArrowController : Singleton<PlayerTaxiArrowController>
{
    [Header("Visuals")]
    [Tooltip("MSFS SimObject title to place as an arrow. PlaceHolder_Arrow is the only stock arrow in MSFS 2024 (untextured/magenta, stands vertical) — used for the prototype. A textured, flat, green custom arrow object is the eventual shippable visual.")]
    [SerializeField] string arrowObjectTitle = "PlaceHolder_Arrow";
    [Tooltip("Distance between arrows along the path, in metres.")]
    [SerializeField] float arrowSpacingMeters = 40.0f;
    [Tooltip("Hard cap on arrows so a huge taxi route can't flood the SimObject request pool.")]
    [SerializeField] int maxArrows = 150;

    [Header("Culling")]
    [Tooltip("Seconds between progress cull passes (drops arrows the player has taxied past).")]
    [SerializeField] float cullIntervalSeconds = 0.25f;

    [Header("References")]
    [SerializeField] CommonData commonData;
    [Tooltip("Auto-resolved from the same GameObject (AIAircraftManager root) if left unassigned.")]
    [SerializeField] SimInjector simInjector;
    [Tooltip("Fired by the bindable 'Toggle Taxi Arrows' input. Optional — may be wired later.")]
    [SerializeField] VoidEvent onToggleTaxiArrows;

    public bool IsVisible { get; private set; }

    /// <summary>
    /// Arrows are kept in path order, oldest first, and the cull relies on this order.
    /// </summary>
    readonly List<ArrowMarker> arrows = new();
    float cullTimer;
    PlayerAircraft Player => commonData != null && commonData.PlayerData != null ? commonData.PlayerData.playerAircraft : null;

    void Update()
    {
        if (!IsVisible || arrows.Count == 0) return;
        cullTimer += Time.deltaTime;
        // Culling runs at most once per cullIntervalSeconds, so with 0.25 it runs about four times
        // a second whatever the frame rate.
        if (cullTimer < cullIntervalSeconds) return;
        cullTimer = 0;
        CullPassedArrows();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Falls back to a SimInjector on the same GameObject, since Hide and injection call it
        // without a null check.
        if (simInjector == null) simInjector = GetComponent<SimInjector>();
        if (onToggleTaxiArrows != null) onToggleTaxiArrows.OnEvent += Toggle;
        if (commonData != null && commonData.OnNewPlayerTaxiReadback != null)
            commonData.OnNewPlayerTaxiReadback.OnEvent += OnTaxiReadbackUpdated;
    }

    protected override void OnDisable()
    {
        if (onToggleTaxiArrows != null) onToggleTaxiArrows.OnEvent -= Toggle;
        if (commonData != null && commonData.OnNewPlayerTaxiReadback != null)
            commonData.OnNewPlayerTaxiReadback.OnEvent -= OnTaxiReadbackUpdated;
        // Hiding here removes any injected arrows so none are left in the sim once the component
        // is off.
        if (IsVisible) Hide();
        base.OnDisable();
    }

    public void Toggle()
    {
        if (IsVisible) Hide();
        else Show();
    }

    public void Show()
    {
        if (IsVisible) return;
        PlayerAircraft player = Player;
        if (player == null) return;
        List<TaxiPoint> path = player.TaxiReadback?.taxiPointPath;
        if (path == null || path.Count < 2) return;
        // IsVisible is set before injecting so that spawn callbacks arriving during the build are
        // kept rather than discarded.
        IsVisible = true;
        BuildAndInject(path);
    }

    public void Hide()
    {
        IsVisible = false;
        for (int i = 0; i < arrows.Count; i++)
        {
            arrows[i].removed = true;
            // A simId of zero means the spawn has not completed yet, and the removed flag makes
            // OnArrowSpawned delete that object when it arrives.
            if (arrows[i].simId > 0) simInjector.RemoveObject(arrows[i].simId);
        }
        arrows.Clear();
    }

    /// <summary>Removes and re-injects every arrow. Called automatically when the readback is
    /// refreshed.</summary>
    public void Refresh()
    {
        if (!IsVisible) return;
        // If the new readback has fewer than two points, Show returns and the arrows stay hidden
        // with IsVisible false.
        Hide();
        Show();
    }

    void BuildAndInject(List<TaxiPoint> path)
    {
        PlayerData playerData = commonData.PlayerData;
        // Each arrow advances by a tenth of arrowSpacingMeters in path units, so the default 40
        // gives a step of 4.
        float step = arrowSpacingMeters * 0.1f;
        // carry is how far into the current segment the next arrow goes; subtracting the segment
        // length passes the remainder on. With step 4 and a segment 10 long, arrows go at 0, 4 and
        // 8, carry ends at 12 and the next segment starts at 2.
        float carry = 0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            Vector3 a = path[i].Position;
            Vector3 delta = path[i + 1].Position - a;
            float segLength = delta.magnitude;
            // Zero-length segments are skipped, since dividing by their length would give no
            // direction.
            if (segLength < 0.001f) continue;
            Vector3 dir = delta / segLength;
            float heading = PositionUtilities.ReturnHeadingFromVector(dir, 0);
            while (carry < segLength)
            {
                // Reaching the cap ends the whole build, so the rest of the path gets no arrows.
                if (arrows.Count >= maxArrows) return;
                Vector3 pos = a + dir * carry;
                InjectArrow(TransformUtilities.InverseTransformCoord(pos, playerData), heading);
                carry += step;
            }
            carry -= segLength;
        }
    }

    void InjectArrow(WorldCoordinate coord, float heading)
    {
        // The marker is listed before the request so the callback can find it, and Hide or the
        // cull can flag it while the spawn is pending.
        ArrowMarker marker = new() { coord = coord };
        arrows.Add(marker);
        simInjector.TryInjectMarker(arrowObjectTitle, coord.latitude, coord.longitude, heading,
            simId => OnArrowSpawned(marker, simId));
    }

    void OnArrowSpawned(ArrowMarker marker, int simId)
    {
        // Arrow already removed (cull fired before spawn completed, or player toggled off) — discard.
        if (!IsVisible || marker.removed)
        {
            simInjector.RemoveObject(simId);
            return;
        }
        marker.simId = simId;
    }

    void CullPassedArrows()
    {
        PlayerAircraft player = Player;
        if (player == null) return;
        PlayerData playerData = commonData.PlayerData;
        Vector3 playerPos = player.WorldPosition.Position;
        // Walk forward from the oldest arrow; every arrow closer than its successor is behind
        // the player. Once the leading two arrows are ahead, all others are too.
        while (arrows.Count >= 2)
        {
            // Squared distances order the same as real ones without a square root.
            float d0 = (TransformUtilities.TransformCoord(arrows[0].coord, playerData) - playerPos).sqrMagnitude;
            float d1 = (TransformUtilities.TransformCoord(arrows[1].coord, playerData) - playerPos).sqrMagnitude;
            // If the oldest arrow is no farther than the next, it is taken to be ahead and culling
            // stops; the last remaining arrow is never culled by this loop.
            if (d0 <= d1) break;
            arrows[0].removed = true;
            if (arrows[0].simId > 0) simInjector.RemoveObject(arrows[0].simId);
            arrows.RemoveAt(0);
        }
    }

    void OnTaxiReadbackUpdated()
    {
        if (IsVisible) Refresh();
    }

    class ArrowMarker
    {
        public int simId;
        public WorldCoordinate coord;
        public bool removed;
    }
}
