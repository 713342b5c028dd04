namespace VectorInstructions
{
    // One evaluated vectoring trigger: its dominant value, the threshold it must reach
    // and whether it was armed or blocked.
    public class VectorTriggerRecord
    {
        public string name;
        public float value;      // dominant condition's value
        public float threshold;  // the gate it must reach
        public string units;
        public bool armed;
        public string blockedBy; // the condition that pre-empted it (when !armed)
        /// <summary>
        /// Every Set() resets armed, blockedBy and etaSeconds, so stale state from a pooled record
        /// never carries over.
        /// </summary>
        public float etaSeconds; // -1 when not ETA-capable

        public void Set(string name, float value, float threshold, string units)
        {
            this.name = name; this.value = value; this.threshold = threshold; this.units = units;
            this.armed = false; this.blockedBy = null; this.etaSeconds = -1f;
        }
    }

    // Per-aircraft trigger-evaluation snapshot for the current tick. Records are pooled
    // and reused on each Begin(), so no allocations are made per tick.
    public class VectorTriggerDiagnostics
    {
        /// <summary>
        /// Fixed pool size. Add returns null once six records are in use, so callers must handle
        /// null.
        /// </summary>
        public const int MaxRecords = 6;

        int count;
        public int Count => count;
        /// <summary>
        /// Indexes the pool directly with no check against Count. Entries at or beyond Count hold
        /// data from earlier ticks.
        /// </summary>
        public VectorTriggerRecord this[int i] => pool[i];

        readonly VectorTriggerRecord[] pool = new VectorTriggerRecord[MaxRecords];

        public VectorTriggerDiagnostics()
        {
            for (int i = 0; i < MaxRecords; i++)
                pool[i] = new VectorTriggerRecord();
        }

        /// <summary>
        /// Must be called at the start of each tick before Add. secondsSinceLastInstruction is not
        /// reset here.
        /// </summary>
        public void Begin()
        {
            count = 0;
            firedThisTick = null;
            armedButSuppressed = false;
            targetBehindAircraft = false;
            preTriggerBail = null;
        }

        public VectorTriggerRecord Add(string name, float value, float threshold, string units)
        {
            if (count >= MaxRecords) return null;
            var r = pool[count++];
            r.Set(name, value, threshold, units);
            return r;
        }

        public string firedThisTick;                   // trigger that fired this tick, null when none
        public bool armedButSuppressed;                // a trigger was armed but held back
        public bool targetBehindAircraft;              // the vector target lay behind the aircraft at tick time
        public string preTriggerBail;                  // early-return reason of the trigger evaluation, null = ran

        // Seconds since this aircraft's last vector instruction was issued, or -1 when it
        // has never received one.
        public float secondsSinceLastInstruction = -1f;

        public void MarkFired(string reason) { firedThisTick = reason; }
    }
}
