namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// A registry key and its value
    /// </summary>
    public class RegisterValue
    {
        /// <summary>
        /// Gets or sets root in registry
        /// </summary>
        public string Root { get; set; }

        /// <summary>
        /// Key path that goes with Root.
        /// </summary>
        public string Key { get; set; }

        public string Value { get; set; }

        public string ValueKind { get; set; }

        /// <summary>
        /// Set to true to skip this value in the pre-install handling.
        /// </summary>
        public bool IgnorePreinstall { get; set; }
    }
}
