/*
 * Carries one grabber state change to listeners: the mode, the new state, an optional description
 * and a restart flag. All of these are fixed at construction and are read-only afterwards.
 */
using System;
using System.ComponentModel;

using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
    // Define a class to hold custom event info
    public class GrabberStateEventArgs : EventArgs
    {
        private eGrabberState _state = eGrabberState.aborted;
        private eGrabberMode _mode = eGrabberMode.none;
        /// <summary>
        /// Every constructor sets state and mode, so only the empty description and the false
        /// restart flag can remain as defaults.
        /// </summary>
        private string _description = "";
        private bool _restart = false;

        public GrabberStateEventArgs(eGrabberMode mode, eGrabberState state)
        {
            _state = state;
            _mode = mode;
        }
        public GrabberStateEventArgs(eGrabberMode mode, eGrabberState state, string description)
        {
            _state = state;
            _mode = mode;
            _description = description;
        }
        public GrabberStateEventArgs(eGrabberMode mode, eGrabberState state, string description, bool restart)
        {
            _state = state;
            _mode = mode;
            _description = description;
            _restart = restart;
        }
        public eGrabberState State
        {
            get
            {
                return _state;
            }
        }
        public eGrabberMode Mode
        {
            get
            {
                return _mode;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
        }
        public bool Restart
        {
            get
            {
                return _restart;
            }
        }
        public override string ToString()
        {
            // The description is appended only when it is non-empty, so the result is either
            // file:aborted or file:error, description: followed by the text.
            if (!_description.Equals(""))
            {
                return string.Format("{0}:{1}, description: {2}", _mode, _state, _description);
            }
            return string.Format("{0}:{1}", _mode, _state);
        }
    }
}
