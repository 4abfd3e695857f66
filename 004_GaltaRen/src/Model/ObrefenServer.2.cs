/*
 * A stored server record holding a URL, user, password, certificate path and auth-mode flag, each
 * marked required.
 */
using Marten.Schema;
using System.ComponentModel.DataAnnotations;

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
        /// Marten calls this static method by convention when it maps the document; it adds a GIN
        /// index over the JSON data.
        /// </summary>
        public static void ConfigureMarten(DocumentMapping<ObrefenServer> mapping)
        {
            mapping.AddGinIndexToData();
        }
    }
}
