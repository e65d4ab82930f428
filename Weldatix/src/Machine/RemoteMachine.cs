namespace Weldatix.Machine
{
    /// <summary>
    /// Descrive i valori di autenticazione per una macchina
    /// </summary>
    public class RemoteMachine
    {
        /// <summary>
        /// Inizializza l'istanza
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        public RemoteMachine(string ip, string user, string pass)
        {
            // Values are stored as given, with no validation; any may be null.
            IP = ip;
            User = user;
            Password = pass;
        }

        /// <summary>
        /// IP
        /// </summary>
        public string IP;

        /// <summary>
        /// User da autenticarsi
        /// </summary>
        public string User;

        /// <summary>
        /// Password
        /// </summary>
        public string Password;
    }
}
