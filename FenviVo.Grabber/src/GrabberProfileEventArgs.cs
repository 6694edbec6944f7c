using System;

namespace FenviVo.Grabber
{
    /// <summary>
    /// Carries the profile a GrabberProfileEventHandler is told about.
    /// </summary>
    public class GrabberProfileEventArgs : EventArgs
    {
        private GrabberProfile _profile;

        public GrabberProfileEventArgs(GrabberProfile profile)
        {
            _profile = profile;
        }

        public GrabberProfile Profile
        {
            get
            {
                return _profile;
            }
        }
    }
}
