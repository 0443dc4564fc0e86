/*
 * Stores six slip durations in milliseconds, one each for the OF, IF, BF, IR, OR and BR slots, all
 * starting at 0. Update adds offsets to the current values so totals accumulate across calls,
 * while Set replaces all six at once. Clone copies the six values into a fresh instance.
 */
using System;

namespace TelemetryEngine.Tuning
{
    public class TuningData_SlipDuration : ICloneable
    {
        /// <summary>
        /// Each property is a plain pass-through over its backing field with no validation, so
        /// negative values are stored as given.
        /// </summary>
        private decimal _oF_SlipDurationMS = 0;
        public decimal OF_SlipDurationMS
        {
            get { return _oF_SlipDurationMS; }
            set
            {
                _oF_SlipDurationMS = value;
            }
        }


        private decimal _iF_SlipDurationMS = 0;
        public decimal IF_SlipDurationMS
        {
            get { return _iF_SlipDurationMS; }
            set
            {
                _iF_SlipDurationMS = value;
            }
        }

        private decimal _bF_SlipDurationMS = 0;
        public decimal BF_SlipDurationMS
        {
            get { return _bF_SlipDurationMS; }
            set
            {
                _bF_SlipDurationMS = value;
            }
        }


        private decimal _iR_SlipDurationMS = 0;
        public decimal IR_SlipDurationMS
        {
            get { return _iR_SlipDurationMS; }
            set
            {
                _iR_SlipDurationMS = value;
            }
        }


        private decimal _oR_SlipDurationMS = 0;
        public decimal OR_SlipDurationMS
        {
            get { return _oR_SlipDurationMS; }
            set
            {
                _oR_SlipDurationMS = value;
            }
        }


        private decimal _bR_SlipDurationMS = 0;
        public decimal BR_SlipDurationMS
        {
            get { return _bR_SlipDurationMS; }
            set
            {
                _bR_SlipDurationMS = value;
            }
        }

        /// <summary>
        /// Copies by value; decimals are value types, so the clone is fully independent.
        /// </summary>
        public object Clone()
        {
            return new TuningData_SlipDuration
            {
                BF_SlipDurationMS = BF_SlipDurationMS,
                BR_SlipDurationMS = BR_SlipDurationMS,
                IF_SlipDurationMS = IF_SlipDurationMS,
                IR_SlipDurationMS = IR_SlipDurationMS,
                OF_SlipDurationMS = OF_SlipDurationMS,
                OR_SlipDurationMS = OR_SlipDurationMS
            };
        }

        /// <summary>
        /// Offsets are added, not assigned: OF at 120 with ofOffsetMS 30 becomes 150, and a
        /// negative offset lowers it. Decimal addition past the type's range throws
        /// OverflowException, and any slots updated before that stay changed.
        /// </summary>
        public void Update(decimal ofOffsetMS, decimal ifOffsetMS, decimal bfOffsetMS, decimal irOffsetMS, decimal orOffsetMS, decimal brOffsetMS)
        {
            OF_SlipDurationMS += ofOffsetMS;
            IF_SlipDurationMS += ifOffsetMS;
            BF_SlipDurationMS += bfOffsetMS;
            IR_SlipDurationMS += irOffsetMS;
            OR_SlipDurationMS += orOffsetMS;
            BR_SlipDurationMS += brOffsetMS;
        }

        /// <summary>
        /// Parameter order follows the slot order OF, IF, BF, IR, OR, BR; swapped arguments go into
        /// the wrong slots without any error.
        /// </summary>
        public void Set(decimal ofSlipMS, decimal ifSlipMS, decimal bfSlipMS, decimal irSlipMS, decimal orSlipMS, decimal brSlipMS)
        {
            OF_SlipDurationMS = ofSlipMS;
            IF_SlipDurationMS = ifSlipMS;
            BF_SlipDurationMS = bfSlipMS;
            IR_SlipDurationMS = irSlipMS;
            OR_SlipDurationMS = orSlipMS;
            BR_SlipDurationMS = brSlipMS;
        }
    }
}
