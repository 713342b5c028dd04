/*
 * Holds a CPDLC message header: a message reference number that may be null and a
 * required-response code from a fixed enum. It is marked Serializable so it can be serialized with
 * its message.
 */
using JetBrains.Annotations;
using System;

namespace CPDLCSystem
{
    [Serializable]
    public class CPDLCHeader
    {
        public enum ResponseRequired
        {
            Y = 0,
            N = 1,
            WU = 2,
            AN = 3,
            R = 4,
            NE = 5
        }
        [CanBeNull]
        public string MRN;
        public ResponseRequired ResponseCode;

        public CPDLCHeader([CanBeNull] string mrn, ResponseRequired responseCode)
        {
            MRN = mrn;
            ResponseCode = responseCode;
        }

    }
}
