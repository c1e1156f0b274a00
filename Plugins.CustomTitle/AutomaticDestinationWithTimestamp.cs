/*
 * Holds an AutomaticDestination together with a DateTime timestamp; both are set once in the
 * constructor, kept in readonly fields and exposed only through getters.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public AutomaticDestination AutomaticDestination => _automaticDestination;

        public DateTime Timestamp => _timestamp;

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}
