/*
 * Holds a connectivity level together with the half-roundtrip figure it belongs to; the
 * one-argument constructor derives the level from the figure, while the two-argument one stores
 * both as given without checking that they agree.
 */
using System;

namespace FenviVo.Net
{
    /// <summary>
    /// Summary description for ConnectivityEventArgs.
    /// </summary>
    public class ConnectivityEventArgs : EventArgs
    {
        private ConnectivityEventArgs.eLevel _level         = eLevel.lNone;
        private int                          _halfRoundtrip = 0;

        /// <summary>
        /// Ordered from best to worst, with lHigh as 0 and lNone meaning no usable connectivity.
        /// </summary>
        public enum eLevel
        {
            lHigh = 0,
            lMedium,
            lLow,
            lNone,
        }

        public ConnectivityEventArgs( eLevel level, int halfRoundtrip ) : base()
        {
            _level          = level;
            _halfRoundtrip  = halfRoundtrip;
        }

        public ConnectivityEventArgs( int halfRoundtrip ) : base()
        {
            _level          = this.TimeToLevel( halfRoundtrip );
            _halfRoundtrip  = halfRoundtrip;
        }   

        /// <summary>
        /// Bands are 300 wide: below 300 is lHigh, 300 to 599 lMedium and 600 to 899 lLow, so 450
        /// gives lMedium; 900 or more keeps the initial lNone, and a negative value lands in lHigh.
        /// </summary>
        private ConnectivityEventArgs.eLevel TimeToLevel( int halfRoundtrip )
        {
            eLevel level = ConnectivityEventArgs.eLevel.lNone;

            if( halfRoundtrip < 300 )
            {
                level = ConnectivityEventArgs.eLevel.lHigh;
            }
            else if( halfRoundtrip >= 300 && halfRoundtrip < 600 )
            {
                level = ConnectivityEventArgs.eLevel.lMedium;
            }
            else if( halfRoundtrip >= 600 && halfRoundtrip < 900 )
            {
                level = ConnectivityEventArgs.eLevel.lLow;
            }

            return level;
        }

        public ConnectivityEventArgs.eLevel Level
        {
            get
            {
                return _level;
            }
        }
 
        public int HalfRoundtrip
        {
            get
            {
                return _halfRoundtrip;
            }
        }

        public override string ToString()
        {
            return String.Format( "ConnectivityEvent:level={0}:half_roundtrip={1}", _level, _halfRoundtrip );
        }
    }
}
