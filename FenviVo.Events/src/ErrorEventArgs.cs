/*
 * Carries an error kind and an optional text description as event arguments; ToString joins the
 * two into one line.
 */
namespace FenviVo.Events
{
    using System;
    using System.Runtime.CompilerServices;

    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The empty default lets the one-argument constructor leave ToString's Equals check
        /// working.
        /// </summary>
        private string _description = "";
        private eType _type = eType.udp_socket_error;

        public ErrorEventArgs(eType type, string description)
        {
            this._type = type;
            this._description = description;
        }

        public ErrorEventArgs(eType type)
        {
            this._type = type;
        }

        public override string ToString()
        {
            // The description is appended only when it is not empty: tcp_socket_error with
            // "timeout" gives "ErrorEvent - tcp_socket_error:timeout".
            return ("ErrorEvent - " + this._type.ToString() + (!this._description.Equals("") ? (":" + this._description) : ""));
        }

        public string Description
        {
            get
            {
                return this._description;
            }
        }

        public eType Type
        {
            get
            {
                return this._type;
            }
        }

        public enum eType
        {
            udp_socket_error,
            tcp_socket_error,
            loss_of_connection
        }
    }
}
