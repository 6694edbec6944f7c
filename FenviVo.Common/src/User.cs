/*
 * Adds a challenge byte array, null by default, to the inherited login and password. It is set
 * through the last constructor or the Challenge setter.
 */
namespace FenviVo.Common {
    public class User : Credentials {
        // protected fields
        protected byte[] _challenge = null;

        public User() {
        }

        public User(string login, string password) : base(login, password) {

        }

        public User(Credentials cred) : base(cred.Login, cred.Password) {

        }

        /// <summary>
        /// Stores the given array reference itself, so later changes to that array are visible
        /// through Challenge.
        /// </summary>
        public User(User user, byte[] challenge) : base(user.Login, user.Password) {
            _challenge = challenge;
        }

        #region Properties
        // Challenge
        public byte[] Challenge {
            set {
                _challenge = value;
            }
            get {
                return _challenge;
            }
        }
        #endregion
    }
}
