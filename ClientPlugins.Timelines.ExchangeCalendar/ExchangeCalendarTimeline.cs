/*
 * Timeline subtype that keeps an Exchange calendar source's settings and sign-in state in the base
 * class's Properties store; each property reads its value through GetPropertyValueOrDefault and
 * writes it by assigning the same lower-case key. The SerializedTokenCache property uses the same
 * key string as SerializedTokenCachePropertyKey, so code reading Properties by that constant sees
 * the same value.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>The property of the serialized token cache, and of the token cache older versions kept.</summary>
        public const string SerializedTokenCachePropertyKey = "serializedtokencache";
        public const string TokenCachePropertyKey = "tokencache";

        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("color"); }
            set { Properties["color"] = value; }
        }

        /// <summary>
        /// Typed int[] rather than byte[], so a byte token cache has to be converted element by
        /// element before it is stored here.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("serializedtokencache"); }
            set { Properties["serializedtokencache"] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("accesstoken"); }
            set { Properties["accesstoken"] = value; }
        }

        /// <summary>
        /// Held as a string, not a DateTime, so callers must parse it and agree on its format.
        /// </summary>
        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("validuntilutc"); }
            set { Properties["validuntilutc"] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>("serializedtokencacheformat"); }
            set { Properties["serializedtokencacheformat"] = value; }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("exchangecalendarid"); }
            set { Properties["exchangecalendarid"] = value; }
        }

        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>("selectedcalendars"); }
            set { Properties["selectedcalendars"] = value; }
        }

        /// <summary>
        /// All arguments go straight to Timeline; this type's state lives only in Properties, so
        /// nothing else needs setting up.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
