/*
 * Names a Region by a composite key of identifier, address and flag-style type; the boundary and
 * frequency centres go straight to the Region base unchanged.
 */
using System.Collections.Generic;
using System;
public class InformationRegion : Region {
    public struct Id {
        public readonly string Identifier;
        public readonly string Address;
        public readonly RegionType Type;

        public Id(string identifier, string address, RegionType type) {
            Identifier = identifier;
            Address = address;
            Type = type;
        }

        public override string ToString() {
            // Name reuses this underscore-joined text, and a Type of FIR | UIR prints as Both
            // because that combined value has its own name.
            return $"{Identifier}_{Address}_{Type.ToString()}";
        }
    }


    [Flags]
    public enum RegionType {
        Unknown = 0,
        FIR = 1,
        UIR = 2,
        Both = FIR | UIR
    }

    public readonly Id Identifier;
    public override string Name {
        get {
            return Identifier.ToString();
        }
    }

    public InformationRegion(Id id, IEnumerable<WorldCoordinate> bounds, IEnumerable<FrequencyCenter> frequencyCenters) : base(bounds, frequencyCenters) {
        Identifier = id;
    }
}
