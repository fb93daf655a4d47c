/*
 * Holds the events found by a Galactic Ephem pass. Each GEphemEvent carries a UT Julian day, an
 * event type, method and item IDs and a position. DynamicGEphemEvents collects these events in a
 * list together with two Julian-day values, jdut1 and jdut2.
 */
using RalreVia.Common.Settings;

namespace RalreVia.Common.Dynamic
{
    /// <summary>
    /// An event created by Galactic Ephem
    /// </summary>
    public class GEphemEvent
    {
        public double julDayUT
        {
            get; set;
        }

        public GEphemEventType eventType
        {
            get; set;
        }

        public int methodID
        {
            get; set;
        }

        public int itemID
        {
            get; set;
        }

        public double positionValue
        {
            get; set;
        }

        /// <summary>
        /// Computed on every read from positionValue and modulusDegs through AngleMath.modulus and
        /// never stored, so it follows later changes to either property.
        /// </summary>
        public double modulusValue
        {
            get
            {
                return AngleMath.modulus(positionValue, modulusDegs);
            }
        }

        /// <summary>
        /// Defaults to 360.0, the value modulusValue uses unless a caller sets another.
        /// </summary>
        public double modulusDegs
        {
            get; set;
        } = 360.0;

        public GEphemEvent()
        {
        }
    }

    /// <summary>
    /// List of events created by Galactic Ephem
    /// </summary>
    public class DynamicGEphemEvents
    {
        public double jdut1
        {
            get; set;
        }

        public double jdut2
        {
            get; set;
        }

        public List<GEphemEvent> ephemEvents
        {
            get; set;
        } = new List<GEphemEvent>();

        public DynamicGEphemEvents()
        {
        }
    }
}
