using System;

namespace MediaController.Common
{
    /// <summary>
    /// A track's duration and the play position in it.
    /// </summary>
    public class PlayListItemPosition
    {
        public PlayListItemPosition(TimeSpan duration, TimeSpan position)
        {
            Duration = duration;
            Position = position;
        }

        public TimeSpan Duration { get; private set; }
        public TimeSpan Position { get; private set; }
    }
}
