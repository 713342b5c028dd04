/*
 * Maps an airport identifier to an inclusive range of squawk codes, and falls back to one shared
 * range for unknown or empty identifiers. GenerateSquawk then draws a random code from a range,
 * keeping only values whose four decimal digits are all 0 to 7. Callers get a block from GetBlock,
 * pass its min and max to GenerateSquawk, and use FormatSquawk to pad the result to four digits.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hardcoded per-airport VFR squawk blocks used when generating flight plans.
/// </summary>
public static class VfrSquawkLookup
{
    public struct SquawkBlock
    {
        public int min;
        public int max;
        public SquawkBlock(int min, int max) { this.min = min; this.max = max; }
    }

    static readonly SquawkBlock s_genericBlock = new SquawkBlock(5201, 5267);

    static readonly Dictionary<string, SquawkBlock> s_blocks = new Dictionary<string, SquawkBlock>
    {
        { "EGKK", new SquawkBlock(3750, 3767) },
        { "EGGW", new SquawkBlock(4670, 4676) },
        { "EGTK", new SquawkBlock(4520, 4527) },
        { "EGBB", new SquawkBlock(401,  420)  },
        { "EGNX", new SquawkBlock(4550, 4567) },
        { "EGCC", new SquawkBlock(7350, 7373) },
        { "EGGP", new SquawkBlock(261,  267)  },
        { "EGNM", new SquawkBlock(2658, 2676) },
        { "EGNT", new SquawkBlock(3720, 3766) },
        { "EGCN", new SquawkBlock(6161, 6177) },
        { "EGHI", new SquawkBlock(3660, 3677) },
        { "EGHH", new SquawkBlock(3660, 3677) },
        { "EGTE", new SquawkBlock(401,  430)  },
        { "EGGD", new SquawkBlock(5050, 5067) },
        { "EGFF", new SquawkBlock(3601, 3657) },
        { "EGPH", new SquawkBlock(430,  443)  },
        { "EGPF", new SquawkBlock(2601, 2620) },
        { "EGPD", new SquawkBlock(2621, 2630) },
        { "EGAA", new SquawkBlock(7045, 7057) },
        { "EGAC", new SquawkBlock(4255, 4267) },
    };

    public static SquawkBlock GetBlock(string icaoId)
    {
        // The input is upper-cased before the lookup, so "egkk" matches the table's keys; a null
        // or empty identifier skips the lookup and gets the shared block.
        if (!string.IsNullOrEmpty(icaoId) && s_blocks.TryGetValue(icaoId.ToUpper(), out var block))
            return block;
        return s_genericBlock;
    }

    /// <summary>
    /// "D4" pads with leading zeros, so 261 becomes "0261".
    /// </summary>
    public static string FormatSquawk(int squawk) => squawk.ToString("D4");

    /// <summary>
    /// Pick a random 4-digit squawk from the block where all digits are 0-7
    /// (VFR squawks cannot include 8 or 9).
    /// </summary>
    public static int GenerateSquawk(int min, int max)
    {
        // Equal bounds return min directly, without checking its digits.
        if (min == max) return min;

        var valid = new List<int>(max - min + 1);
        for (int i = min; i <= max; i++)
            if (IsValidSquawk(i)) valid.Add(i);

        // Random.Range with int arguments excludes its upper bound, so the index runs from 0 to
        // Count - 1.
        return valid.Count > 0 ? valid[Random.Range(0, valid.Count)] : min;
    }

    static bool IsValidSquawk(int code)
    {
        int n = code;
        // Only the four lowest decimal digits are checked, so 401 is treated as 0401, and 3758
        // fails on its first digit because 8 > 7.
        for (int i = 0; i < 4; i++)
        {
            if (n % 10 > 7) return false;
            n /= 10;
        }
        return true;
    }
}
