namespace GaltaRen.ObrefenProxy
{
    public class ObrefenConnectionConfiguration
    {
        /// <summary>
        /// OBREFEN base URL
        /// </summary>
        public Uri Server { get; set; }

        /// <summary>
        /// Login user
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Login password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// HTTP session cookie
        /// </summary>
        public string Cookie { get; set; }

        /// <summary>
        /// Path of public key to validate signature
        /// </summary>
        public string CertPath { get; set; }

        /// <summary>
        /// Enable/disable OBREFEN AuthModeHeader
        /// </summary>
        public bool AuthModeDisable { get; set; }
    }
}
