/*
 * Stored document holding the server URL, user, encrypted password, certificate path and auth-mode
 * flag kept by ObrefenConnectionService.
 */
using System.ComponentModel.DataAnnotations;
using Marten.Schema;

namespace GaltaRen.Model
{
    public class ObrefenServer : PersistentModel
    {
        [Required]
        public string Url { get; set; }

        [Required]
        public string User { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string CertPath { get; set; }

        [Required]
        public bool AuthModeDisable { get; set; }

        /// <summary>
        /// Adds a GIN index over the document's JSON data.
        /// </summary>
        public static void ConfigureMarten(DocumentMapping<ObrefenServer> mapping)
        {
            mapping.AddGinIndexToData();
        }
    }
}
